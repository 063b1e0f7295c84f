/*
 * Runs a street-crime layer on top of the game from one script. It covers a duffel bag holding six
 * drug types priced by a drifting market, plus dealers, street customers and car dealerships.
 * Police heat is built from witnesses, crime scenes and search zones. It also handles a personal
 * car with garage slots and trunk events, and adds ambushes, dealer hold-ups, loot piles, spare
 * bags at safehouses, pursuit stings and vigilante police work. The constructor loads the save,
 * registers Bus hooks so other scripts can move drugs, report crimes or drop loot, and subscribes
 * OnTick, OnKeyDown and OnDraw. OnTick calls every updater in a fixed order on each tick and runs
 * the police logic at most every 500 ms, so the features share state only through this class's
 * fields. Menus open through Interact or a window buyer, are steered by MenuKey and are settled by
 * Confirm; bag, drug and car state is written by Save to a key=value file, and garage slots go to
 * a separate file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    /// <summary>
    /// Timer fields hold absolute Environment.TickCount milliseconds. A feature is due once now
    /// reaches its next... value, and an effect lasts while now is below its ...Until value. A
    /// field left at zero therefore means due at once or already over.
    /// </summary>
    public class Overhaul : Script
    {
        /// <summary>
        /// Capacity shared by all six drugs together, not per drug. AddDrugs clips to the free
        /// room, the buy row refuses to overfill, and the HUD shows Total()/BagSize.
        /// </summary>
        private const int BagSize = 40;
        /// <summary>
        /// A reported scene stays active for four minutes. After that UpdatePolice drops it, and
        /// NearScene, ActiveScene and NarrowScenes ignore it.
        /// </summary>
        private const int SceneMs = 240000;
        /// <summary>
        /// Default scene radius. A kill at or beyond this distance counts as sniped, narrowed
        /// scenes never shrink below it, and vague shot reports are placed 70 to 140 m away from
        /// the player.
        /// </summary>
        private const float SceneRadius = 70f;

        /// <summary>
        /// One shared generator feeds market drift, spawns, menu premiums, acceptance rolls and
        /// event rolls.
        /// </summary>
        private readonly Random rng = new Random();
        // ---- drug inventory ----
        private readonly int[] stock = new int[6];
        /// <summary>
        /// A dealer key in this set makes that dealer's bulk-sale offer 25% lower. The set is
        /// emptied by LoseBag, and single keys are removed when that dealer is robbed.
        /// </summary>
        private readonly HashSet<long> boughtFrom = new HashSet<long>(); // price premium until sold
        /// <summary>
        /// long.MinValue means no dealer. The key is set when Interact opens a dealer menu and
        /// reset when any other menu kind opens. CloseMenu leaves it unchanged, so Loyalty and
        /// InformantTip still refer to the last dealer dealt with.
        /// </summary>
        private long menuDealerKey = long.MinValue;                      // dealer the menu targets
        /// <summary>
        /// Counts purchases per dealer key. Loyalty turns this count into a discount, Save writes
        /// it as dl= lines, and a hold-up of that dealer erases it.
        /// </summary>
        private readonly Dictionary<long, int> dealerDeals = new Dictionary<long, int>(); // repeat custom
        /// <summary>
        /// Slow per-drug market multiplier, moved by UpdateMarket as a random walk and kept between
        /// 0.5 and 2.
        /// </summary>
        private readonly float[] mult = new float[6];
        /// <summary>
        /// Last drift step per drug, kept within ±0.15. MarketTag reads it to label prices rising,
        /// falling or steady.
        /// </summary>
        private readonly float[] trend = new float[6];
        /// <summary>
        /// Shortage or glut multiplier; Factor applies it only while TickCount is below evUntil for
        /// that drug.
        /// </summary>
        private readonly float[] evMult = new float[6];
        private readonly int[] evUntil = new int[6];
        private readonly string[] evName = new string[6];
        /// <summary>
        /// UpdateMarket steps the market when now reaches this value, then pushes it 45 s ahead.
        /// </summary>
        private int nextMarket;
        /// <summary>
        /// Gate for drug handling: AddDrugs, TakeDrugs, BagCountOf, the buy row and customer deals
        /// all need it. It is saved as bag=.
        /// </summary>
        private bool hasBag;
        /// <summary>
        /// Every 3 s the worn bag and mask are reapplied to match hasBag and masked.
        /// </summary>
        private int nextBagRefresh;

        // ---- dealers ----
        private readonly List<Npc> dealers = new List<Npc>();
        /// <summary>
        /// Living ambushers are exposed through Bus.HostileSources; UpdateAmbushers releases them
        /// on death, expiry or distance.
        /// </summary>
        private readonly List<Npc> ambushers = new List<Npc>();
        /// <summary>
        /// Shop peds currently spawned near the player, one per dealership spot.
        /// </summary>
        private readonly List<ShopLive> shops = new List<ShopLive>();
        /// <summary>
        /// One dealer per key. The key comes from WorldSpots.Key of either a rounded venue position
        /// or a grid cell, so the same place always maps to the same key.
        /// </summary>
        private readonly Dictionary<long, Npc> dealerAt = new Dictionary<long, Npc>();
        /// <summary>
        /// Blocks respawning at a key until the stored time: ten minutes after a dealer dies and
        /// fifteen after a hold-up.
        /// </summary>
        private readonly Dictionary<long, int> dealerDeadUntil = new Dictionary<long, int>();
        /// <summary>
        /// Keys whose dealer has already dropped a bag after being hurt, so hurting him again pays
        /// nothing more.
        /// </summary>
        private readonly HashSet<long> bagDropped = new HashSet<long>();
        /// <summary>
        /// Dealership lot blips keyed by the lot's integer "x,y" string. A null value records a
        /// blip that failed to create.
        /// </summary>
        private readonly Dictionary<string, GTA.Blip> lotBlips = new Dictionary<string, GTA.Blip>();
        /// <summary>
        /// Turf name refreshed once a second and hashed by ZoneFactor, so prices change when the
        /// player crosses into another turf.
        /// </summary>
        private string zoneNow = "";
        /// <summary>
        /// Gap of at least 5 s between attempts to respawn a missing personal car.
        /// </summary>
        private int nextCarTry;
        /// <summary>
        /// Previous death state, so the wasted handling runs once on the alive-to-dead edge.
        /// </summary>
        private bool wasDead;

        // ---- menu ----
        private MenuKind menu = MenuKind.None;
        /// <summary>
        /// Menu rows rebuilt by BuildRows whenever the menu opens or a confirmed action changes
        /// stock or money.
        /// </summary>
        private List<Row> rows = new List<Row>();
        /// <summary>
        /// Selected row index; BuildRows clamps it when the list shrinks.
        /// </summary>
        private int sel;
        /// <summary>
        /// Quantity from 1 to 99, applied to the per-unit buy, sell and offer rows.
        /// </summary>
        private int qty = 1;
        /// <summary>
        /// Customer markup, rolled again on each OpenMenu.
        /// </summary>
        private float premium = 1.2f;
        private GTA.Ped menuTarget;
        /// <summary>
        /// True for a customer menu opened at the car window; it switches ValidateMenu to in-car
        /// rules.
        /// </summary>
        private bool menuInCar;
        /// <summary>
        /// Dealership whose menu is open. It is cleared when that shop despawns, and car purchases
        /// need it.
        /// </summary>
        private ShopLive curShop;
        /// <summary>
        /// Pedestrian walking to the car window; UpdateCarBuyer opens the menu when they arrive.
        /// </summary>
        private GTA.Ped carBuyer;
        /// <summary>
        /// The window buyer is dropped after this time, 12 s after being called over.
        /// </summary>
        private int carBuyerUntil;
        /// <summary>
        /// Customers already asked once. They are skipped by Interact and StartCarDeal, and
        /// despawned peds are pruned from the list on each check.
        /// </summary>
        private readonly List<GTA.Ped> servedPeds = new List<GTA.Ped>();

        // ---- vigilante ----
        private readonly List<Crook> crooks = new List<Crook>();
        /// <summary>
        /// Next blip scan time, plus kill and arrest counts shown by VigilanteInfo.
        /// </summary>
        private int nextCrookScan, vigKills, vigArrests;
        /// <summary>
        /// Whether the player sat in a police vehicle on the last tick; only VigilanteInfo reads
        /// it.
        /// </summary>
        private bool vigPolice;
        /// <summary>
        /// Vigilante mode. It lets VigilanteKill credit kills and keeps EvaluateSpotted from firing
        /// while the player does police work.
        /// </summary>
        private bool vigActive;
        /// <summary>
        /// Set by VigilanteKill so OnPlayerKill knows the kill was police work and skips the body
        /// and murder report.
        /// </summary>
        private bool vigHandled;

        // ---- wanted pursuit stings ----
        private int lastPoliceTick;
        /// <summary>
        /// End of the window in which an armed sting can still fire.
        /// </summary>
        private int stingUntil = 0;
        /// <summary>
        /// Player health when the current chase began; StingTick compares against it.
        /// </summary>
        private int pursuitHealth = 0;
        private int copKillsThisChase;
        private int recklessSeconds;
        private int nextRecklessCheck;
        /// <summary>
        /// A sting waits for the next illegal act while this is set; CallOff arms it with a random
        /// roll.
        /// </summary>
        private bool stingArmed;
        /// <summary>
        /// Wanted level seen on the previous tick, used to detect the start of a new chase.
        /// </summary>
        private int lastStars;
        /// <summary>
        /// Dealers and shop peds spawn within this 2D range of the player.
        /// </summary>
        private const float DealerSpawnRange = 110f;
        /// <summary>
        /// Dealers and shops are removed beyond this range. The gap above the spawn range keeps
        /// peds at the edge from despawning and respawning over and over.
        /// </summary>
        private const float DealerKeepRange = 170f;
        /// <summary>
        /// The spray-station check runs every 700 ms, while the hint is drawn every frame from the
        /// cached flag.
        /// </summary>
        private int nextSprayCheck;
        private bool atSprayHint;
        /// <summary>
        /// Bringing the car is on cooldown until this time, five minutes after each use.
        /// </summary>
        private int nextBring;
        /// <summary>
        /// The free moped is given once; the flag is saved as gift=.
        /// </summary>
        private bool mopedGifted;
        private int nextGiftTry;

        // ---- dealer hold-ups ----
        private Npc robDealer;
        /// <summary>
        /// Dealer key of the current hold-up, or long.MinValue when none is running.
        /// </summary>
        private long robKey = long.MinValue;
        /// <summary>
        /// When the weapon was first aimed at the dealer; the hands-up and payout steps are timed
        /// from it.
        /// </summary>
        private int robStart;
        /// <summary>
        /// Dealer buy prices rise 20% until this time, ten minutes after a hold-up.
        /// </summary>
        private int dealerAngerUntil;
        /// <summary>
        /// Whether the robbed dealer has raised his hands, so ReleaseRob knows to stand him back
        /// up.
        /// </summary>
        private bool robHands;
        /// <summary>
        /// Keys already robbed, so a dealer cannot be held up twice and does not drop more loot.
        /// The set is emptied once it passes 300 entries.
        /// </summary>
        private readonly HashSet<long> robbedKeys = new HashSet<long>();

        // ---- intel ----
        private int intelUntil;
        /// <summary>
        /// Cop blips from bought intel are removed after this time.
        /// </summary>
        private int intelCopsUntil;
        /// <summary>
        /// Whether informant colouring was applied last tick, so UpdateIntel restores normal dealer
        /// blips once after intel ends.
        /// </summary>
        private bool intelShown;
        private readonly List<GTA.Blip> intelCops = new List<GTA.Blip>();

        // ---- garage: store vehicles at safehouses for free ----
        private readonly GarageSlot[] garage = new GarageSlot[3];

        // ---- loot dropped on the ground (cash, drug bags, guns) ----
        private readonly List<LootPile> piles = new List<LootPile>();

        // ---- spare duffel bags at safehouses ----
        private readonly List<SpareBag> spares = new List<SpareBag>();
        /// <summary>
        /// Safehouse spots are rescanned every 30 s, and spare props are handled every 500 ms.
        /// </summary>
        private int nextSpareScan, nextSpareTick;
        /// <summary>
        /// The spare-bag notice is shown only once per session.
        /// </summary>
        private bool spareAnnounced;
        /// <summary>
        /// Set once the start position has been learned or the attempt has been given up.
        /// </summary>
        private bool startLearned;
        /// <summary>
        /// Running counts of spare spots added from game blips, own safehouses and the safehouse
        /// book, shown by SpareInfoText.
        /// </summary>
        private int spareBlips, spareBase, spareLearned;

        /// <summary>
        /// Ambush vehicles with crews that are still driving in or unloading.
        /// </summary>
        private readonly List<AmbushCar> ambushCars = new List<AmbushCar>();
        /// <summary>
        /// Per-cop sight timers used by CopWithSight when a sight must be held for a while.
        /// </summary>
        private readonly List<SightMemo> sightMemos = new List<SightMemo>();

        /// <summary>
        /// Start-up grace periods are measured from here: gear sync after 10 s, start-spot learning
        /// after 12 s, spare bags after 15 s, death handling after 20 s and the moped gift after 25
        /// s.
        /// </summary>
        private readonly int scriptStart = Environment.TickCount;
        /// <summary>
        /// Last logged message; Log skips an exact repeat of it.
        /// </summary>
        private string lastErr;
        /// <summary>
        /// Consecutive ticks with the player dead.
        /// </summary>
        private int deadTicks;
        /// <summary>
        /// Whether the one-time gear sync after loading has run.
        /// </summary>
        private bool gearSynced;
        /// <summary>
        /// An arrest in progress that has not yet turned into busted or escaped.
        /// </summary>
        private bool arrestPending;
        private int arrestAt;
        /// <summary>
        /// Where the arrest began; moving more than 100 m from here counts as being busted.
        /// </summary>
        private GTA.Vector3 arrestPos;

        /// <summary>
        /// Reads garage slots from a text file with one "slot;model;colour" line each. Lines with a
        /// slot outside 0 to 2 or an empty model are skipped, and a read or parse error ends the
        /// loop while keeping slots filled so far.
        /// </summary>
        private void GarageInit()
        {
            try
            {
                if (File.Exists(GaragePath))
                {
                    foreach (string line in File.ReadAllLines(GaragePath))
                    {
                        string[] p = line.Split(';');
                        int s; if (p.Length >= 3 && int.TryParse(p[0], out s) && s >= 0 && s < 3 && p[1].Length > 0)
                            garage[s] = new GarageSlot { Model = p[1], Color = int.Parse(p[2]) };
                    }
                }
            }
            catch { }
            // The hooks are set even when the file is missing or unreadable, so the garage menu
            // still works with empty slots.
            Bus.GarageRows = GarageRows;
            Bus.GarageAct = GarageAct;
        }

        private void VigilanteInit()
        {
            Bus.VigilanteInfo = VigilanteInfo;
        }

        /// <summary>
        /// Tracks criminals marked by ped blips while the player does police work. Police work
        /// counts while in a police vehicle and for two minutes after leaving one. Outside that
        /// time the crook list is dropped and vigilante mode switches off.
        /// </summary>
        private void VigilanteTick(GTA.Ped pl, int now)
        {
            bool inPolice = false;
            try { inPolice = Function.Call<bool>("IS_CHAR_IN_ANY_POLICE_VEHICLE", Compat.A(pl)); } catch { }
            if (inPolice) lastPoliceTick = now;
            vigPolice = inPolice;
            // Example: the player left the police car at tick 100000; at 200000 only 100 s have
            // passed, so the player is still serving.
            bool serving = inPolice || (lastPoliceTick != 0 && now - lastPoliceTick < 120000);
            if (!serving) { vigActive = false; if (crooks.Count > 0) crooks.Clear(); return; }

            // Blip scan every 1.5 s. Each ped blip within 320 m is matched to the nearest ped
            // returned by a 3 m search around it, skipping the player, cops, dead peds and
            // Bus.Special peds. That ped is then either added as a new crook or has its LastBlip
            // refreshed.
            if (now >= nextCrookScan)
            {
                nextCrookScan = now + 1500;
                try
                {
                    Blip[] all = Blip.GetAllBlipsOfType(BlipType.Ped);
                    if (all != null) foreach (Blip b in all)
                    {
                        if (Equals(b, null) || !b.Exists()) continue;
                        Vector3 mp = b.Position;
                        if (Ui.Dist(mp, pl.Position) > 320f) continue;              // only relevant marks
                        GTA.Ped[] around = World.GetPeds(mp, 3f);
                        if (around == null) continue;
                        GTA.Ped best = null; float bestD = 3.5f;
                        foreach (GTA.Ped c in around)
                        {
                            if (!Compat.Ok(c) || Equals(c, pl) || Compat.Dead(c) || Compat.IsCop(c) || Bus.Special.Contains(c)) continue;
                            float dd = Ui.Dist(c.Position, mp);
                            if (dd < bestD) { bestD = dd; best = c; }
                        }
                        if (best == null) continue;
                        Crook k = null;
                        foreach (Crook x in crooks) if (Equals(x.P, best)) k = x;
                        if (k == null) { k = new Crook { P = best }; crooks.Add(k); Util.Trace("vigilante: criminal with a blip"); }
                        k.LastBlip = now;
                    }
                }
                catch { }
            }

            // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
            for (int i = crooks.Count - 1; i >= 0; i--)
            {
                Crook k = crooks[i];
                // Crooks are forgotten once the kill scan has seen them dead, or when they despawn
                // or get more than 450 m away.
                if (!Compat.Ok(k.P) || (Compat.Dead(k.P) && deadSeen.Contains(k.P)) || Ui.Dist(k.P.Position, pl.Position) > 450f) { crooks.RemoveAt(i); continue; }
                // Closeness for the arrest rule: within 25 m of the player.
                bool near = Ui.Dist(k.P.Position, pl.Position) < 25f;
                // VigilanteRules decides an arrest from closeness and the time since the crook's
                // blip was last matched. The middle argument is true whenever the blip was not
                // refreshed on this very tick. An arrest adds capped vigilante style and hit
                // reputation, then drops the crook.
                if (VigilanteRules.IsArrest(near, now - k.LastBlip > 0, now - k.LastBlip))
                {
                    vigArrests++; Rep.StyleAddCapped("vigilante", 2f, 12f, 1800000, "an arrest on police work"); Rep.Add("hit", 1f);
                    crooks.RemoveAt(i);
                }
            }
            // VigilanteRules.Active combines serving, the number of tracked crooks and
            // Director.OnMission.
            vigActive = VigilanteRules.Active(serving, crooks.Count, Director.OnMission);
        }

        /// <summary>
        /// OnPlayerKill calls this for non-cop victims. When the victim is a tracked crook, it is
        /// removed, counted, rewarded, and vigHandled tells the caller to skip the body and murder
        /// report.
        /// </summary>
        private void VigilanteKill(GTA.Ped pl, GTA.Ped victim)
        {
            if (!vigActive) return;
            for (int i = 0; i < crooks.Count; i++) if (Equals(crooks[i].P, victim))
            { crooks.RemoveAt(i); vigKills++; vigHandled = true; Rep.StyleAddCapped("vigilante", 1.5f, 12f, 1800000, "police work: a criminal down"); Rep.Add("hit", 0.5f); return; }
        }

        /// <summary>
        /// Lets other scripts' illegal acts trigger an armed sting, the same way DealCrime does
        /// after a deal.
        /// </summary>
        private void StingInit()
        {
            Bus.IllegalAct = () => { GTA.Ped p = Player.Character; if (Compat.Ok(p)) StingIllegal(p); };
        }

        // sting ticking: called from the main OnTick
        private void StingTick(GTA.Ped pl, int now)
        {
            // Read before the early return, so lastStars keeps tracking and a new chase is still
            // detected during turf wars, raids or pauses.
            int wanted = Player.WantedLevel;
            if (wanted > 0 && lastStars == 0) // fresh wanted level: begin tracking this pursuit
            {
                // Health snapshot at the start of the chase; Shootout later receives the damage
                // taken since then.
                pursuitHealth = pl.Health;
                copKillsThisChase = 0;
                recklessSeconds = 0;
            }
            lastStars = wanted;
            // Stings are judged only during an active chase, outside turf wars, raid fights and
            // Director pauses.
            if (wanted <= 0 || Bus.TurfWar || Bus.RaidFight || Director.Paused) return;

            // Once a second, counts consecutive seconds above speed 25 with at least six other
            // vehicles within 40 m. One calm second resets the streak to zero. StingRules.Reckless
            // judges speed, traffic and the streak.
            if (now >= nextRecklessCheck)
            {
                nextRecklessCheck = now + 1000;
                bool inVeh = false; float kph = 0f; int traffic = 0;
                try
                {
                    inVeh = pl.isInVehicle();
                    if (inVeh) kph = pl.CurrentVehicle.Speed;
                }
                catch { }
                if (inVeh)
                {
                    Vehicle[] near = World.GetVehicles(pl.Position, 40f);
                    if (near != null) foreach (Vehicle v in near) if (Compat.Ok(v) && !Equals(v, pl.CurrentVehicle)) traffic++;
                }
                recklessSeconds = (kph > 25f && traffic >= 6) ? recklessSeconds + 1 : 0;
                if (StingRules.Reckless(kph, traffic, recklessSeconds))
                { CallOff(wanted, "Too dangerous: you drive like a madman through heavy traffic."); return; }
            }

            // Health lost is measured from the chase-start snapshot and floored at zero, so
            // healing back above it cannot go negative.
            if (StingRules.Shootout(copKillsThisChase, Math.Max(0, pursuitHealth - pl.Health)))
            { CallOff(wanted, "They have lost too many officers against you and back off."); return; }
        }

        /// <summary>
        /// Fires an armed sting on an illegal act. It does nothing unless a sting is armed and its
        /// window is open, and it disarms a sting whose window has passed. With no stars and
        /// Director permission it disarms the sting, spawns up to two armed cops at a
        /// Util.HiddenSpot 18 to 30 m away who walk to the player, and raises two stars with a
        /// suspect record.
        /// </summary>
        private void StingIllegal(GTA.Ped pl)
        {
            if (!stingArmed || Environment.TickCount > stingUntil)
            { if (stingArmed && Environment.TickCount > stingUntil) stingArmed = false; return; }
            if (!Director.May("Stings", false) || Player.WantedLevel > 0) return;
            stingArmed = false;
            Phone.Send("POLICE", "IT WAS A STING! THE CUSTOMER WAS AN UNDERCOVER COP. TWO OFFICERS ARE ON YOU - GET AWAY OR YOU GET TAKEN IN.");
            Util.Trace("sting: triggered");
            string[] models = { "M_Y_COP", "M_M_FATCOP_01" };
            for (int i = 0; i < 2; i++)
            {
                GTA.Ped c = Compat.Spawn(models, Util.HiddenSpot(pl, rng, 18f, 30f, false), rng);
                if (Equals(c, null)) continue;
                Compat.Arm(c); Compat.Draw(c);
                try { c.Task.GoTo(pl); } catch { }
            }
            RaiseWanted(2, "STING! Undercover cops are taking you in!");
            MarkSuspect(pl, 2, masked);
        }

        private void StingCopKill()
        {
            copKillsThisChase++;
        }

        private void StashBagAway()   // the bag's contents are left behind
        {
            // Clears hasBag and stock, sets the worn bag off and saves. Unlike LoseBag it keeps
            // boughtFrom and shows no message.
            if (!hasBag) return;
            hasBag = false;
            Array.Clear(stock, 0, stock.Length);
            Gear.Refresh("bag", Player.Character, false);
            Save();
        }

        private void RetrieveBagFromTrunk()
        {
            // A carried bag is left as it is; otherwise an empty bag is given and saved.
            if (hasBag) return;
            hasBag = true;          // empty bag, as when bought
            Array.Clear(stock, 0, stock.Length);
            Save();
        }

        /// <summary>
        /// Drops the bag and its contents, forgets which dealers the drugs were bought from, sets
        /// the worn bag off, saves and shows the reason. It is used on death, busts and bulk sales.
        /// </summary>
        private void LoseBag(string reason)
        {
            hasBag = false;
            Array.Clear(stock, 0, stock.Length);
            boughtFrom.Clear();
            Gear.Refresh("bag", Player.Character, false);
            Save();
            Game.DisplayText(reason, 5000);
        }

        // ---- crime feed ----
        private int lastShotAt;
        /// <summary>
        /// Where a cop last saw or stood near the player; EndChase centres the search zone here.
        /// </summary>
        private GTA.Vector3 lastCopPos;
        /// <summary>
        /// Suspicious behaviour counts until this time, 8 s after the last speeding, crash, climb
        /// or jump.
        /// </summary>
        private int suspiciousUntil;
        /// <summary>
        /// Time spent inside a scene with no stars. It grows 500 per police update inside and falls
        /// 1000 per update outside.
        /// </summary>
        private int loiterMs;
        private bool loiterSpot;  // a cop spotted you hanging around (not a scene re-capture)
        /// <summary>
        /// Mask state, saved as mask=. While masked no suspect record is made, witnesses give no
        /// description, and police are shaken off after 15 s instead of 40 s.
        /// </summary>
        private bool masked;
        /// <summary>
        /// The police logic runs when now reaches this value, then it is pushed 500 ms ahead.
        /// </summary>
        private int nextPolice;

        // ---- crime scenes / witnesses ----
        private readonly List<Scene> scenes = new List<Scene>();
        /// <summary>
        /// Witnesses on the phone to the police; AddWitnesses and StartWitness allow only one at a
        /// time.
        /// </summary>
        private readonly List<Witness> witnesses = new List<Witness>();
        /// <summary>
        /// Bodies waiting to be found, capped at twelve with the oldest dropped first.
        /// </summary>
        private readonly List<Body> bodies = new List<Body>();
        /// <summary>
        /// Dead peds already processed by the kill scan, capped at 80, so each kill reaches
        /// OnPlayerKill once.
        /// </summary>
        private readonly List<GTA.Ped> deadSeen = new List<GTA.Ped>();
        /// <summary>
        /// Per-key cooldown end times used by Cool.
        /// </summary>
        private readonly Dictionary<string, int> cool = new Dictionary<string, int>();
        /// <summary>
        /// Previous UpdateWitnesses time, used to turn aiming into elapsed seconds.
        /// </summary>
        private int lastWitnessCheck;
        /// <summary>
        /// Stored description of the player (look, stars, vehicle and paint) that Recognized
        /// compares against.
        /// </summary>
        private Suspect suspect;
        /// <summary>
        /// Vehicle health at the last suspicion check; a drop of 80 or more since then counts as a
        /// crash.
        /// </summary>
        private float lastVehHealth;
        private GTA.Vehicle lastVeh;
        /// <summary>
        /// Highest wanted level of the current chase; EndChase sizes the search zone from it.
        /// </summary>
        private int peakStars;

        // ---- police state ----
        private string policeState = "CLEAR";
        /// <summary>
        /// End of the search zone, and the last time a cop saw or was near the player.
        /// </summary>
        private int hotUntil, lastCopSeen;
        private GTA.Vector3 hotCenter;
        /// <summary>
        /// Radius of the search zone; it is also drawn as a ring of blips.
        /// </summary>
        private float hotRadius;
        private GTA.Blip hotBlip;
        /// <summary>
        /// Grey blips drawn around the edge of the search zone by ShowRing.
        /// </summary>
        private List<GTA.Blip> hotRing;
        /// <summary>
        /// Wanted level at the previous police update, used to detect a chase starting or ending.
        /// </summary>
        private int lastWanted;
        /// <summary>
        /// Earliest time a new witness may start, 30 s after the previous one.
        /// </summary>
        private int nextWitnessAt;

        // ---- personal vehicle ----
        private bool carOwned, carWrecked, wasInCar;
        private string carModel;
        private int carColor;
        /// <summary>
        /// Parked position of the personal car. It is saved, used to respawn the car when the
        /// player comes near, and follows the car while it is driven or held by a thief.
        /// </summary>
        private GTA.Vector3 carPos;
        private float carHeading;
        private GTA.Vehicle car;
        private GTA.Blip carBlip;
        /// <summary>
        /// Lot blips are refreshed every 5 s.
        /// </summary>
        private int nextLotBlip;
        private string pendingGear;     // "bag"/"mask": apply the configured outfit item once the selector has closed
        /// <summary>
        /// Ui.Owner value seen last tick, and when it first appeared, for the five-minute watchdog
        /// in OnTick.
        /// </summary>
        private string ownerSeen;
        private int ownerAt;
        private int nextZoneTick;

        // event pacing + theft states
        private int lastCarTick;
        /// <summary>
        /// Time spent more than 80 m from the car. It resets whenever the player is near or inside
        /// it.
        /// </summary>
        private int awayMs;
        /// <summary>
        /// The next car-event roll may happen after this time, ten minutes after the previous roll.
        /// </summary>
        private int nextEventRoll;
        /// <summary>
        /// Deadline for intercepting a seized car: six minutes while driven, reset to ten minutes
        /// once it is parked at the station.
        /// </summary>
        private int convoyEnd;
        private const int AwayLimitMs = 2880000; // 48 min away from the car => events
        private int carState; // 0 normal / 1 stolen / 2 impounding / 3 at station
        /// <summary>
        /// Ped driving the car while it is stolen or seized; ReleaseThief gives it back to the
        /// game.
        /// </summary>
        private GTA.Ped thief;
        /// <summary>
        /// Street point near the chosen police station, or the zero vector when no station was
        /// found.
        /// </summary>
        private GTA.Vector3 stationDest;

        /// <summary>
        /// Interval 250 fixes the tick length that some counters rely on; loot pickup, for example,
        /// adds 250 per tick. Market multipliers are set to neutral before Load, then the Bus hooks
        /// are registered, and the event handlers are subscribed last, so no tick runs before the
        /// save is loaded.
        /// </summary>
        public Overhaul()
        {
            Boot.Enter("Overhaul");
            Interval = 250;
            for (int i = 0; i < 6; i++) { mult[i] = 1f; evMult[i] = 1f; }
            Load();
            Gear.Load();
            // Crime reported by another script: raise the stars and record a suspect unless
            // masked.
            Bus.Crime = (stars, msg) =>
            {
                GTA.Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                RaiseWanted(stars, msg);
                MarkSuspect(pl, stars, masked);
            };
            Bus.AddDrugs = AddDrugs;
            Bus.TakeDrugs = TakeDrugs;
            Bus.BagCount = BagCountOf;
            Bus.HasBag = () => hasBag;
            // Gives a bag from outside. It returns false when a bag is already carried or the
            // player ped is invalid, and it queues the outfit selector when no bag item is
            // configured yet.
            Bus.GiveBag = () => {
                GTA.Ped pl = Player.Character;
                if (hasBag || !Compat.Ok(pl)) return false;
                hasBag = true;
                Save();
                Gear.Apply("bag", pl, true);
                if (!Gear.Configured("bag")) pendingGear = "bag";
                return true;
            };
            // Drops the stored description and the search zone, so recognition stops at once.
            Bus.ForgetLook = () => { suspect = null; hotUntil = 0; HideHotBlip(); };
            // Alarm from another script: it always becomes a scanner scene, and stars are added
            // only when a cop within 18 m sees the player.
            Bus.Alarm = (stars, msg, pos) =>
            {
                GTA.Ped pl = Player.Character;
                if (Compat.Ok(pl) && CopWithSight(pl, 18f) != null) { RaiseWanted(stars, msg + " - and a cop saw it!"); MarkSuspect(pl, stars, masked); }
                ReportScene(msg, stars, pos, null, Environment.TickCount);
            };
            Bus.MarketPrice = Price;
            Bus.BringCar = BringCarNow;
            // Hostile ped source built fresh on each call from the ambushers that are still alive.
            Bus.HostileSources.Add(() =>
            {
                List<GTA.Ped> peds = new List<GTA.Ped>();
                foreach (Npc n in ambushers) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) peds.Add(n.P);
                return peds;
            });
            Bus.WitnessPeds = () =>
            {
                List<GTA.Ped> peds = new List<GTA.Ped>();
                foreach (Witness w in witnesses) if (Compat.Ok(w.P) && !Compat.Dead(w.P)) peds.Add(w.P);
                return peds;
            };
            // Marks the matching witness intimidated. UpdateWitnesses then makes that witness
            // flee, unless its call has already gone through on the same tick.
            Bus.ScareWitness = (wp) => { foreach (Witness w in witnesses) if (!Equals(w.P, null) && !Equals(wp, null) && Equals(w.P, wp)) w.Intimidated = true; };
            VigilanteInit();
            Bus.EquipBag = EquipBagFromOutfit;
            Bus.StashBag = StashBagAway;
            Bus.RetrieveBag = RetrieveBagFromTrunk;
            GarageInit();
            StingInit();
            Bus.MarkSafehouse = MarkSafehouseHere;
            Bus.SpareInfo = SpareInfoText;
            Bus.SetMasked = (v) => SetMaskedFromOutfit(v);
            Bus.ResetPolice = () => { ResetHeat(); try { Player.WantedLevel = 0; } catch { } };
            Bus.DropLoot = (pos, cash, drug, qty, label, kind, gun, ammo) => DropLootAt(pos, cash, drug, qty, label, kind, gun, ammo);
            Bus.Intel = BuyIntel;
            Bus.Ambush = (count, msg) => { GTA.Ped pl = Player.Character; if (Compat.Ok(pl)) SpawnAmbush(pl, count, msg); };
            Bus.DealHeat = (ambush) => { GTA.Ped pl = Player.Character; if (Compat.Ok(pl)) DealCrime(pl, ambush); };
            // Witness from another script: 30 m range, 90% chance per ped, and minMs sets the
            // shortest possible call time.
            Bus.Witness = (crime, stars, minMs) => { GTA.Ped pl = Player.Character; if (Compat.Ok(pl)) AddWitnesses(pl, crime, stars, 30f, 0.9f, minMs); };
            // Returns the first dealer in list order within r by 3D distance, not the nearest one.
            Bus.DrugDealerNear = (pos, r) => { foreach (Npc n in dealers) if (Compat.Ok(n.P) && Dist(n.P.Position, pos) <= r) return n.P; return null; };
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("Overhaul");
        }

        /// <summary>
        /// Returns the units actually added, limited by free room. With 35 units carried and qty
        /// 10, it adds 5. It returns 0 with no bag, a drug index outside 0 to 5 or a non-positive
        /// qty, and it saves only when something was added.
        /// </summary>
        private int AddDrugs(int d, int qty)
        {
            if (!hasBag || d < 0 || d > 5 || qty <= 0) return 0;
            int add = Math.Min(qty, BagSize - Total());
            if (add <= 0) return 0;
            stock[d] += add;
            Save();
            return add;
        }

        /// <summary>
        /// Removes up to qty, limited by what is in stock, and returns the amount actually taken.
        /// </summary>
        private int TakeDrugs(int d, int qty)
        {
            if (!hasBag || d < 0 || d > 5 || qty <= 0) return 0;
            int take = Math.Min(qty, stock[d]);
            if (take <= 0) return 0;
            stock[d] -= take;
            Save();
            return take;
        }

        private int BagCountOf(int d)
        {
            // Reads 0 when there is no bag or the index is out of range.
            return hasBag && d >= 0 && d < 6 ? stock[d] : 0;
        }

        // ---------------- main tick ----------------
        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:GTA4Overhaul");
            try
            {
                GTA.Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                // Runs first, so death and arrest transitions close menus and clear heat before
                // the other updaters act on this tick.
                HandleDeath(pl);
                // Ten seconds after loading, the worn mask and bag are read back from the ped once
                // and treated as the truth. masked follows the real mask, and the result is
                // written to the gear log.
                if (!gearSynced && now - scriptStart > 10000)
                {
                    gearSynced = true;
                    bool maskWorn = Gear.IsWorn("mask", pl);
                    bool bagWorn = Gear.IsWorn("bag", pl);
                    Gear.MarkWorn("mask", maskWorn);
                    Gear.MarkWorn("bag", bagWorn);
                    masked = maskWorn;
                    Bus.Masked = masked;
                    Ui.Log("GTA4Gear.log", DateTime.Now.ToString("HH:mm:ss") + " synced: mask " + (maskWorn ? "worn" : "off") + " (configured " + Gear.Configured("mask") + "), bag " + (bagWorn ? "worn" : "off") + " (configured " + Gear.Configured("bag") + "), carrying a bag: " + hasBag);
                }
                // Every 3 s the bag and mask are reapplied to match hasBag and masked. This is
                // skipped while Ui.Owner is "outfit", so the refresh does not fight an open outfit
                // selection.
                if (now >= nextBagRefresh && gearSynced && Ui.Owner != "outfit") { nextBagRefresh = now + 3000; Gear.Refresh("bag", pl, hasBag); Gear.Refresh("mask", pl, masked); }
                // Watchdog: the same non-null Ui.Owner value held for over five minutes is
                // cleared, except for outfit, silencer, wheel and help. A change of owner restarts
                // the timer.
                if (Ui.Owner != null)
                {
                    if (Ui.Owner != ownerSeen) { ownerSeen = Ui.Owner; ownerAt = now; }
                    else if (now - ownerAt > 300000 && ownerSeen != "outfit" && ownerSeen != "silencer" && ownerSeen != "wheel" && ownerSeen != "help")
                    { Ui.Owner = null; ownerSeen = null; }
                }
                else ownerSeen = null;
                if (now >= nextZoneTick) { nextZoneTick = now + 1000; zoneNow = Boroughs.Turf(pl.Position); }
                UpdateCarBuyer(pl, now);
                UpdateDealerRobbery(pl, now);
                UpdateIntel(pl, now);
                UpdateLoot(pl, now);
                // The outfit selector for a newly gained bag or mask waits until Ui.Owner is free
                // and Bus.GearFinder exists. The field is cleared before the call, so it fires
                // once.
                if (pendingGear != null && Ui.Owner == null && Bus.GearFinder != null) { string g = pendingGear; pendingGear = null; Bus.GearFinder(g); }
                UpdateMarket(now);
                UpdateDealers(pl, now);
                UpdateShop(pl);
                UpdateCar(pl);
                UpdateCarEvents(pl, now);
                UpdateWitnesses(pl, now);
                UpdateAmbushers(pl, now);
                UpdateAmbushCars(pl, now);
                UpdateGift(pl, now);
                UpdateSpareBags(pl, now);
                VigilanteTick(pl, now);
                StingTick(pl, now);
                // The police logic runs at most every 500 ms. loiterMs in UpdatePolice adds 500
                // per call on that assumption.
                if (now >= nextPolice)
                {
                    nextPolice = now + 500;
                    UpdatePolice(pl, now);
                }
                // Runs last, so it judges the menu against positions after every updater has run.
                ValidateMenu(pl);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        private void HandleDeath(GTA.Ped pl)
        {
            // Death requires four consecutive dead ticks and 20 s since start-up, which filters
            // out brief dead reads right after loading.
            deadTicks = Compat.Dead(pl) ? deadTicks + 1 : 0;
            bool dead = deadTicks >= 4 && Environment.TickCount - scriptStart > 20000; // ignore the first seconds after loading
            // On the alive-to-dead edge: close any menu, take the mask off, lose the bag and clear
            // all heat.
            if (dead && !wasDead)
            {
                // wasted: the bag is lost
                CloseMenu();
                masked = false; Bus.Masked = false;
                if (hasBag) LoseBag("WASTED - you lost the duffel bag and everything in it.");
                ResetHeat();
            }
            wasDead = dead;

            // The native arrest flag opens a pending arrest and remembers where it began.
            bool arrested = false;
            try { arrested = Function.Call<bool>("IS_PLAYER_BEING_ARRESTED"); } catch { }
            int now = Environment.TickCount;
            if (arrested && !arrestPending && !dead) { arrestPending = true; arrestAt = now; arrestPos = pl.Position; }
            // Being moved more than 100 m from the arrest point counts as busted. Otherwise the
            // arrest counts as escaped once the flag has cleared after 10 s, or after 30 s
            // regardless.
            if (arrestPending)
            {
                float away = Dist(pl.Position, arrestPos);
                if (dead) arrestPending = false;                 // hospital respawn handles items/heat
                else if (away > 100f) { arrestPending = false; OnBusted(pl); }
                else if ((!arrested && now - arrestAt > 10000) || now - arrestAt > 30000) { arrestPending = false; EscapedArrest(pl); }
            }
        }

        // slipped the arrest: you may drop drugs on the run
        private void EscapedArrest(GTA.Ped pl)
        {
            // A 40% chance when carrying drugs: the largest stack loses 30%, rounded down but at
            // least one unit, and ties go to the lower drug index. Example: 7 units gives 7*3/10 =
            // 2 dropped.
            if (hasBag && Total() > 0 && rng.NextDouble() < 0.4) // panicked: you tossed what you were carrying
            {
                int pick = -1, most = 0;
                for (int i = 0; i < 6; i++) if (stock[i] > most) { most = stock[i]; pick = i; }
                if (pick >= 0)
                {
                    int tossed = Math.Max(1, most * 3 / 10);
                    stock[pick] -= tossed; Save();
                    Game.DisplayText("You got away - but dropped " + tossed + " " + Cfg.DrugName[pick] + " on the run.", 4500);
                    return;
                }
            }
            Game.DisplayText("You got away from the arrest.", 3000);
        }

        /// <summary>
        /// Clears every kind of police memory: suspect, search zone and ring, peak stars, loiter
        /// and suspicion timers, scenes and witnesses with their blips, pending bodies and the
        /// dye-pack tag. The wanted level itself is left to the callers.
        /// </summary>
        private void ResetHeat()
        {
            suspect = null; hotUntil = 0; peakStars = 0; lastWanted = 0; loiterMs = 0; suspiciousUntil = 0;
            HideHotBlip();
            foreach (Scene sc in scenes) Util.DropBlip(ref sc.B);
            scenes.Clear();
            foreach (Witness w in witnesses) Util.DropBlip(ref w.B);
            witnesses.Clear();
            bodies.Clear();
            Bus.TaggedUntil = 0;
        }

        // busted: dirty cash is seized and a fine is taken from the rest
        private void OnBusted(GTA.Ped pl)
        {
            CloseMenu();
            if (Raids.JudgeActive) // your judge already threw the case out: released, only a small fine
            {
                // Judge path: the fine is 2% of cash, so $5000 costs $100. Dirty money is then
                // capped at what is left, and the bag and weapons are kept.
                int fee = Player.Money / 50;
                if (fee > 0) Player.Money -= fee;
                Bus.Dirty = Math.Min(Bus.Dirty, Player.Money);
                Game.DisplayText("BUSTED - but your judge threw the case out. You keep your gear. Fine: $" + fee + ".", 6000);
                masked = false; Bus.Masked = false; Bus.WeaponOut = false;
                Gear.Refresh("mask", pl, false);
                ResetHeat();
                return;
            }
            if (hasBag) LoseBag("BUSTED - the police confiscated your bag and every drug in it."); else Game.DisplayText("BUSTED - the police took your weapons.", 5000);
            // Dirty cash up to the amount held is seized, then a fifth of the rest is fined.
            // Example: $5000 with $2000 dirty loses $2000 plus $600 and leaves $2400, with
            // Bus.Dirty reset to zero.
            int seized = Math.Min(Bus.Dirty, Player.Money);
            int fine = Math.Max(0, Player.Money - seized) / 5;
            if (seized + fine > 0)
            {
                Player.Money -= seized + fine; Bus.Dirty = 0;
                Game.DisplayText("BUSTED - the police seized $" + seized + " of dirty cash and fined you $" + fine + ", and took your weapons.", 6000);
            }
            // Weapons are removed even when no cash was taken.
            try { pl.Weapons.RemoveAll(); } catch { }
            masked = false; Bus.Masked = false; Bus.WeaponOut = false;
            Gear.Refresh("mask", pl, false);
            ResetHeat();
        }

        // shootings (and running people over / stealing) are reported by witnesses - you have to hunt them down
        private void Crime(GTA.Ped pl, string name, int stars, float range, float chance)
        {
            if (Bus.TurfWar || Bus.RaidFight || Director.Paused) return; // turf and boss rooms are their own theatre
            // A cop in sight gives stars at once. Witnesses are started either way, so an unseen
            // crime can still reach the police through a call.
            if (CopWithSight(pl, range) != null) { RaiseWanted(stars, name + " - the police saw you!"); MarkSuspect(pl, stars, masked); }
            AddWitnesses(pl, name, stars, range, chance, 0);
        }

        /// <summary>
        /// Peds run by this script or listed in Bus.Special. They are never used as customers,
        /// window buyers, witnesses or body finders.
        /// </summary>
        private bool IsOurs(GTA.Ped p)
        {
            if (Bus.Special.Contains(p)) return true;   // peds owned by other missions
            foreach (ShopLive s in shops) if (!Equals(s.Ped, null) && Equals(p, s.Ped)) return true;
            foreach (Npc d in dealers) if (!Equals(d.P, null) && Equals(p, d.P)) return true;
            foreach (Npc a in ambushers) if (!Equals(a.P, null) && Equals(p, a.P)) return true;
            return false;
        }

        // police can recognise the suspect by face while on foot inside the search zone, or by the car they fled in
        private bool Recognized(GTA.Ped pl, int now)
        {
            // No suspect, an expired one, or a worn mask means no recognition.
            if (suspect == null || now > suspect.Expires || masked) return false;
            // without stars you are only recognised inside the search zone
            if (Player.WantedLevel == 0 && (now >= hotUntil || !(Dist(pl.Position, hotCenter) < hotRadius))) return false;
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            // In a vehicle the player is recognised only in the same vehicle with the same paint,
            // so a respray that changes the colour breaks the match.
            if (inVeh)
            {
                try
                {
                    Vehicle v = pl.CurrentVehicle;
                    return suspect.Veh != null && Compat.Ok(v) && Equals(v, suspect.Veh) && Compat.PaintOf(v) == suspect.VehColor;
                }
                catch { return false; }
            }
            // On foot the current Compat.Look must be non-zero and equal to the stored one.
            int look = Compat.Look(pl);
            return look != 0 && look == suspect.Look;
        }

        // ---------------- market ----------------
        private float ZoneFactor(int d)
        {
            // Hashes the current turf name and the drug index into a fixed factor between 0.85 and
            // 1.20: (h & int.MaxValue) % 36 gives 0 to 35, which is divided by 100 and added to
            // 0.85. The same turf always gives the same factor for a drug.
            int h = 17;
            for (int i = 0; i < zoneNow.Length; i++) h = h * 31 + zoneNow[i];
            h = h * 31 + d * 7919;
            h ^= h >> 13;
            return 0.85f + (h & int.MaxValue) % 36 / 100f;
        }

        private float Factor(int d)
        {
            // The event multiplier counts only while its timer runs, so an expired shortage falls
            // back to 1 even before UpdateMarket resets it.
            float ev = Environment.TickCount < evUntil[d] ? evMult[d] : 1f;
            return mult[d] * ev * ZoneFactor(d);
        }

        private int Price(int d)
        {
            // Example: base 100, mult 1.2, shortage 1.5 and zone 0.9 give 100 × 1.62 = 162. An
            // external Bus.MarketMul multiplies on top, and the result is never below 1.
            return Math.Max(1, (int)(Cfg.DrugBase[d] * Factor(d) * (Bus.MarketMul != null ? Bus.MarketMul(d) : 1f)));
        }

        private float SellBoost()
        {
            // A 35% sell bonus while Raids.GameMinutes is below Bus.PriceBoostUntil.
            return Raids.GameMinutes < Bus.PriceBoostUntil ? 1.35f : 1f;
        }

        private float Loyalty()
        {
            // 2% per earlier purchase from the dealer whose menu is open, capped at 10% after five
            // purchases. It is zero when no dealer key is set.
            int deals;
            if (menuDealerKey == long.MinValue || !dealerDeals.TryGetValue(menuDealerKey, out deals)) return 0f;
            return Math.Min(0.1f, 0.02f * deals);
        }

        private float OwnBonus()
        {
            // Owned-zone sell bonus: level 2 gives 1.04 + 0.06 = 1.10. Without a level it is 1.07
            // when Bus.OwnsHere reports ownership, otherwise 1.
            if (Bus.ZoneLevel > 0) return 1.04f + 0.03f * Bus.ZoneLevel;
            return Bus.OwnsHere != null && Bus.OwnsHere() ? 1.07f : 1f;
        }

        private float ZoneDiscount()
        {
            // Level 2 gives a 6% discount; level 0 gives none.
            return Bus.ZoneLevel > 0 ? 0.02f + 0.02f * Bus.ZoneLevel : 0f;
        }

        private string MarketTag(int d)
        {
            // Example: a factor of 1.18 with trend 0.05 reads "+18% HIGH, rising". The thresholds
            // are ±15% for the level and ±0.03 for the direction.
            int pct = (int)Math.Round((Factor(d) - 1f) * 100f);
            string level = pct >= 15 ? "HIGH" : pct <= -15 ? "LOW" : "normal";
            string dir = trend[d] > 0.03f ? "rising" : trend[d] < -0.03f ? "falling" : "steady";
            return (pct >= 0 ? "+" : "") + pct + "% " + level + ", " + dir;
        }

        private void UpdateMarket(int now)
        {
            // One market step every 45 s of ticks.
            if (now < nextMarket) return;
            nextMarket = now + 45000;
            bool eventRunning = false;
            for (int i = 0; i < 6; i++)
            {
                // New drift keeps 60% of the old one plus a random step between -0.06 and 0.06,
                // clamped to ±0.15.
                trend[i] = Math.Max(-0.15f, Math.Min(0.15f, trend[i] * 0.6f + ((float)rng.NextDouble() - 0.5f) * 0.12f));
                float m = mult[i] * (1f + trend[i]);
                // Pulls the multiplier 8% back toward 1 after applying the drift. Example: 1.5
                // with zero drift becomes 1.5 - 0.5 × 0.08 = 1.46, then it is clamped to 0.5 to 2.
                m += (1f - m) * 0.08f;
                mult[i] = Math.Max(0.5f, Math.Min(2f, m));
                // Resets expired events, and notes whether any event is still running.
                if (now >= evUntil[i]) evMult[i] = 1f; else eventRunning = true;
            }
            // With no event running, an 18% chance per step to start one on a random drug. A
            // shortage multiplies by 1.5 to 2.0 and a glut by 0.45 to 0.70, for 4 to 8 minutes.
            if (!eventRunning && rng.NextDouble() < 0.18)
            {
                int d = rng.Next(6);
                bool shortage = rng.NextDouble() < 0.5;
                evMult[d] = shortage ? 1.5f + (float)rng.NextDouble() * 0.5f : 0.45f + (float)rng.NextDouble() * 0.25f;
                evUntil[d] = now + rng.Next(240000, 480000);
                evName[d] = shortage ? "shortage" : "glut";
                Phone.Send("MARKET", Cfg.DrugName[d] + " " + evName[d] + " - street prices " + (shortage ? "UP" : "DOWN") + " for a few minutes");
            }
        }

        // ---------------- dealers ----------------
        private void UpdateDealers(GTA.Ped pl, int now)
        {
            // Removed keys are collected and deleted after the loop, because dealerAt cannot
            // change while it is being enumerated.
            List<long> gone = null;
            foreach (KeyValuePair<long, Npc> kv in dealerAt)
            {
                Npc n = kv.Value;
                bool missing = !Compat.Ok(n.P);
                bool dead = !missing && Compat.Dead(n.P);
                // The first damage the player does to a living dealer makes him drop a loot bag
                // once and flee. Robbed dealers are excluded because the hold-up already paid out.
                if (!missing && !dead && !bagDropped.Contains(kv.Key) && !robbedKeys.Contains(kv.Key) && Compat.DamagedBy(n.P, pl))
                {
                    bagDropped.Add(kv.Key);
                    DropLootAt(n.P.Position, rng.Next(100, 700), rng.Next(6), rng.Next(2, 9), "the dealer's duffel bag", 1, -1, 0);
                    try { Util.Flee(n.P, pl); } catch { }
                    Game.DisplayText("The dealer panicked and dropped his duffel bag!", 3500);
                }
                // Despawns dealers that are gone, dead or beyond the keep range, and deletes their
                // peds.
                if (missing || dead || Dist(n.P.Position, pl.Position) > DealerKeepRange)
                {
                    if (dead)
                    {
                        // A dead dealer blocks his key for ten minutes. If the player did the
                        // damage and no bag was dropped or robbed yet, his stash drops now.
                        dealerDeadUntil[kv.Key] = now + 600000;
                        if (Compat.DamagedBy(n.P, pl) && !robbedKeys.Contains(kv.Key) && !bagDropped.Contains(kv.Key))
                            DropLootAt(n.P.Position, rng.Next(100, 700), rng.Next(6), rng.Next(2, 9), "the dealer's stash", 1, -1, 0);
                    }
                    RemoveNpc(n, true);
                    dealers.Remove(n);
                    if (gone == null) gone = new List<long>();
                    gone.Add(kv.Key);
                }
            }
            if (gone != null) foreach (long k in gone) dealerAt.Remove(k);
            // No new dealers spawn while the player is dead.
            if (Compat.Dead(pl)) return;

            // Venue spawns run only when MapBlips reports at least eight venues.
            List<SpotPlace> venues = MapBlips.Venues();
            if (venues.Count >= 8)
            {
                foreach (SpotPlace v in venues)
                {
                    if (Ui.Dist2D(v.Pos, pl.Position) > DealerSpawnRange) continue;
                    if (!Areas.Open(v.Pos) || Raids.BlockedAt(v.Pos)) continue;
                    // The key comes from the rounded venue position, so a venue keeps the same key
                    // every visit.
                    long key = WorldSpots.Key((int)Math.Round(v.Pos.X), (int)Math.Round(v.Pos.Y));
                    if (dealerAt.ContainsKey(key)) continue;
                    int until;
                    if (dealerDeadUntil.TryGetValue(key, out until) && now < until) continue;
                    // The hash picks about 45% of venues deterministically (hash % 100 below 45)
                    // and a fixed angle. The dealer stands 14 m from the venue in that direction,
                    // passed through Util.SecludedSpotCached.
                    int hash = (int)((key ^ key >> 17) & 2147483647L);
                    if (hash % 100 >= 45) continue;
                    double ang = hash % 360 * Math.PI / 180.0;
                    Vector3 spot = new Vector3(v.Pos.X + (float)Math.Cos(ang) * 14f, v.Pos.Y + (float)Math.Sin(ang) * 14f, v.Pos.Z);
                    PlaceDealer(key, spot);
                }
            }

            // Also checks the 3×3 grid cells around the player, each holding at most one dealer.
            int cx = WorldSpots.CellOf(pl.Position.X);
            int cy = WorldSpots.CellOf(pl.Position.Y);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int gx = cx + dx, gy = cy + dy;
                    long key = WorldSpots.Key(gx, gy);
                    if (dealerAt.ContainsKey(key)) continue;
                    int until;
                    if (dealerDeadUntil.TryGetValue(key, out until) && now < until) continue;
                    Vector3 spot;
                    if (!WorldSpots.Spot(gx, gy, 1, 100, pl.Position.Z, out spot)) continue;
                    if (Ui.Dist2D(spot, pl.Position) > DealerSpawnRange) continue;
                    if (!Areas.Open(spot) || Raids.BlockedAt(spot)) continue;
                    // The cell's fixed roll must beat Boroughs.DealerChance, and spots within 130
                    // m of a police station are skipped.
                    if (!(WorldSpots.Roll(gx, gy, 1) < Boroughs.DealerChance(gx, gy, spot))) continue;
                    if (MapBlips.NearStation(spot, 130f)) continue;
                    PlaceDealer(key, spot);
                }
            }
        }

        /// <summary>
        /// Spawns a standing dealer with a green "Dealer" blip. Expire is int.MaxValue, so only
        /// distance, death or despawn removes him.
        /// </summary>
        private void PlaceDealer(long key, Vector3 near)
        {
            GTA.Ped p = Compat.Spawn(Cfg.DealerModels, Util.SecludedSpotCached(key, near), rng);
            if (p == null) return;
            Compat.Stand(p);
            Npc n = new Npc { P = p, Expire = int.MaxValue };
            try
            {
                n.B = p.AttachBlip();
                n.B.Color = BlipColor.Green;
                Util.NameBlip(n.B, "Dealer");
            }
            catch { }
            dealerAt[key] = n;
            dealers.Add(n);
        }

        /// <summary>
        /// delete true removes the ped; false hands it back to the game with NoLongerNeeded. The
        /// blip is deleted in both cases.
        /// </summary>
        private void RemoveNpc(Npc n, bool delete)
        {
            try { if (n.B != null) n.B.Delete(); } catch { }
            if (!Compat.Ok(n.P)) return;
            try { if (delete) n.P.Delete(); else n.P.NoLongerNeeded(); } catch { }
        }

        /// <summary>
        /// Ambushers are released, not deleted, when dead, expired after 150 s or more than 260 m
        /// away.
        /// </summary>
        private void UpdateAmbushers(GTA.Ped pl, int now)
        {
            for (int i = ambushers.Count - 1; i >= 0; i--)
            {
                Npc n = ambushers[i];
                if (!Compat.Ok(n.P) || Compat.Dead(n.P) || now > n.Expire || Dist(n.P.Position, pl.Position) > 260f)
                {
                    RemoveNpc(n, false);
                    ambushers.RemoveAt(i);
                }
            }
        }

        // ---------------- car dealerships ----------------
        private void SpawnShopPed(ShopLive sl)
        {
            // The shop ped stands 2 m in front of the spot and faces back toward it. Only spots
            // that are not Real get a blip on the ped.
            Vector3 at = Fwd(sl.Spot.Pos, sl.Spot.Heading, 2f);
            GTA.Ped p = Compat.Spawn(Cfg.ShopModels, at, rng);
            if (p == null) return;
            try { p.Heading = sl.Spot.Heading + 180f; } catch { }
            Compat.Stand(p);
            sl.Ped = p;
            if (!sl.Spot.Real)
            {
                try
                {
                    sl.Blip = p.AttachBlip();
                    sl.Blip.Color = BlipColor.DarkTurquoise;
                    Util.NameBlip(sl.Blip, sl.Spot.Name);
                }
                catch { }
            }
        }

        private void RemoveShop(ShopLive sl)
        {
            Util.DropBlip(ref sl.Blip);
            if (Compat.Ok(sl.Ped)) { try { sl.Ped.Delete(); } catch { } }
            sl.Ped = null;
        }

        private void UpdateShop(GTA.Ped pl)
        {
            int now = Environment.TickCount;
            // Lot blips every 5 s: added within 600 m and removed beyond 700 m, so they do not
            // flicker in between. A blip that failed to create is stored as null, so it is not
            // retried until the player has gone past 700 m.
            if (now >= nextLotBlip)
            {
                nextLotBlip = now + 5000;
                foreach (SpotPlace lot in Spots.KnownLots())
                {
                    string key = ((int)lot.Pos.X) + "," + ((int)lot.Pos.Y);
                    float d = Dist(pl.Position, lot.Pos);
                    GTA.Blip old;
                    if (lotBlips.TryGetValue(key, out old) && d > 700f)
                    {
                        try { if (old != null) old.Delete(); } catch { }
                        lotBlips.Remove(key);
                        continue;
                    }
                    if (d > 600f || lotBlips.ContainsKey(key)) continue;
                    try
                    {
                        GTA.Blip b = Blip.AddBlip(lot.Pos);
                        if (b != null)
                        {
                            b.Color = BlipColor.DarkTurquoise;
                            Util.NameBlip(b, string.IsNullOrEmpty(lot.Name) ? "Car dealership" : lot.Name);
                        }
                        lotBlips[key] = b;
                    }
                    catch { lotBlips[key] = null; }
                }
            }

            // A known shop is matched to its spot within 1 m. Its ped is respawned whenever it is
            // missing while the player is within spawn range.
            foreach (SpotPlace p in Spots.Near("dealership", pl.Position, DealerSpawnRange))
            {
                ShopLive live = null;
                foreach (ShopLive s in shops) if (Ui.Dist2D(s.Spot.Pos, p.Pos) < 1f) { live = s; break; }
                if (live == null) { live = new ShopLive { Spot = p }; shops.Add(live); }
                if (!Compat.Ok(live.Ped)) SpawnShopPed(live);
            }
            // Shops beyond the keep range are removed. An open shop menu loses curShop, and car
            // purchases then stop.
            for (int i = shops.Count - 1; i >= 0; i--)
            {
                if (Dist(pl.Position, shops[i].Spot.Pos) <= DealerKeepRange) continue;
                RemoveShop(shops[i]);
                if (shops[i] == curShop) curShop = null;
                shops.RemoveAt(i);
            }
        }

        private void DrawSprayHint(GTA.GraphicsEventArgs e)
        {
            int now = Environment.TickCount;
            // Re-checks every 700 ms whether the player sits in a vehicle within 40 m of a spray
            // station.
            if (now >= nextSprayCheck)
            {
                nextSprayCheck = now + 700;
                atSprayHint = false;
                GTA.Ped pl = Player.Character;
                if (Compat.Ok(pl) && !Compat.Dead(pl) && Ui.Owner == null)
                {
                    bool inVeh = false;
                    try { inVeh = pl.isInVehicle(); } catch { }
                    if (inVeh)
                        foreach (SpotPlace s in MapBlips.Sprays()) if (Dist(pl.Position, s.Pos) < 40f) { atSprayHint = true; break; }
                }
            }
            if (atSprayHint) Ui.Hint(e, "P - respray (new colour, police forget the car)   N - sell a stolen car   X - export car");
        }

        // ---------------- personal vehicle ----------------
        private void BringCarNow()
        {
            // Requires an intact owned car, a passed five-minute cooldown and $150. An existing
            // car is moved to a road spot 25 to 45 m away; otherwise a new one is spawned there.
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            int now = Environment.TickCount;
            if (!carOwned) { Msg("You have no personal vehicle."); return; }
            if (carWrecked) { Msg("Your vehicle is destroyed - recover it at a dealership."); return; }
            if (now < nextBring) { Msg("Your vehicle was just brought. Wait " + (nextBring - now) / 1000 + " s."); return; }
            if (Player.Money < 150) { Msg("Bringing it costs $150."); return; }
            Vector3 spot = Util.RoadSpot(pl.Position, rng, 25f, 45f);
            Bus.SpendBlack(Player, 150);
            nextBring = now + 300000;
            carPos = spot;
            carHeading = pl.Heading;
            if (Compat.Ok(car))
            {
                try { car.Position = spot; car.Heading = carHeading; } catch { }
                AttachCarBlip();
            }
            else if (!SpawnCar())
            {
                Msg("The vehicle could not be brought here. Try again in a moment.");
                return;
            }
            Msg("Your vehicle is waiting at the cyan blip.");
        }

        /// <summary>
        /// Builds the car from carModel at carPos with carHeading and carColor, then attaches the
        /// blip. Returns false when the vehicle is not valid.
        /// </summary>
        private bool SpawnCar()
        {
            Vehicle v = null;
            try { v = Util.MakeCar(new Model(carModel), carPos); } catch { }
            if (!Compat.Ok(v)) return false;
            try { v.Heading = carHeading; v.PlaceOnGroundProperly(); } catch { }
            Compat.MissionCar(v);
            Compat.Paint(v, carColor);
            car = v;
            AttachCarBlip();
            return true;
        }

        /// <summary>
        /// Deletes the old blip first, so the car never carries two blips.
        /// </summary>
        private void AttachCarBlip()
        {
            try { if (carBlip != null) carBlip.Delete(); } catch { }
            carBlip = null;
            try
            {
                if (Compat.Ok(car))
                {
                    carBlip = car.AttachBlip();
                    carBlip.Color = BlipColor.DarkTurquoise;
                    Util.NameBlip(carBlip, "Personal vehicle");
                }
            }
            catch { }
        }

        private void UpdateCar(GTA.Ped pl)
        {
            // Ui.ProtectedVehicle follows the owned car, or null without one.
            Ui.ProtectedVehicle = carOwned ? car : null;
            if (!carOwned) return;
            if (!Compat.Ok(car))
            {
                // A missing, unwrecked car is respawned at its saved spot once the player is
                // within 100 m, at most every 5 s.
                if (!carWrecked && Environment.TickCount >= nextCarTry && Dist(pl.Position, carPos) < 100f)
                {
                    nextCarTry = Environment.TickCount + 5000;
                    SpawnCar();
                }
                return;
            }
            // A wreck is noticed once: the blip goes, the flag is saved, and respawning stops
            // until the car is recovered.
            if (!carWrecked && Compat.CarWrecked(car))
            {
                carWrecked = true;
                try { if (carBlip != null) carBlip.Delete(); } catch { }
                carBlip = null;
                Game.DisplayText("Your vehicle was destroyed. Recover it at the dealership.", 5000);
                Save();
                return;
            }
            bool inCar = false;
            try { inCar = pl.isInVehicle() && Equals(car, pl.CurrentVehicle); } catch { }
            // While driving, the parked position follows the car; leaving the car saves that spot.
            if (inCar) { carPos = car.Position; carHeading = car.Heading; }
            if (wasInCar && !inCar) { Save(); Msg("Personal car parked here."); }
            wasInCar = inCar;
        }

        // ---------------- menus ----------------
        private void Interact()
        {
            // Interact does nothing while Ui.Owner is set; in a vehicle it starts a window deal
            // instead.
            if (Ui.Owner != null) return;
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            if (pl.isInVehicle()) { StartCarDeal(pl); return; }

            // Priority: a shop ped within 4 m, then a dealer within 3.5 m, then the nearest
            // unserved pedestrian on foot within 3 m.
            foreach (ShopLive s in shops)
                if (Compat.Ok(s.Ped) && Dist(pl.Position, s.Ped.Position) < 4f) { curShop = s; OpenMenu(MenuKind.Car, s.Ped); return; }
            foreach (KeyValuePair<long, Npc> kv in dealerAt)
                if (Compat.Ok(kv.Value.P) && Dist(pl.Position, kv.Value.P.Position) < 3.5f) { menuDealerKey = kv.Key; OpenMenu(MenuKind.Dealer, kv.Value.P); return; }

            GTA.Ped best = null;
            float bestD = 3f;
            GTA.Ped[] near = World.GetPeds(pl.Position, 3f);
            if (near != null) foreach (GTA.Ped p in near)
            {
                if (!Compat.Ok(p) || Equals(p, pl) || Compat.Dead(p) || Compat.IsCop(p) || IsOurs(p) || IsServed(p)) continue;
                bool inVeh = false;
                try { inVeh = p.isInVehicle(); } catch { }
                if (inVeh) continue;
                float d = Dist(p.Position, pl.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best != null)
            {
                if (!hasBag) Msg("You need a duffel bag first - buy one from a dealer.");
                else OpenMenu(MenuKind.Customer, best);
                return;
            }
            // A Bus.Special ped within 5 m means another feature owns the interaction, so no
            // message is shown.
            GTA.Ped[] around = World.GetPeds(pl.Position, 5f);
            if (around != null) foreach (GTA.Ped p in around) if (Compat.Ok(p) && Bus.Special.Contains(p)) return;
            Msg("Nobody to deal with. Find a dealer (radar) or walk up to a pedestrian.");
        }

        private bool IsServed(GTA.Ped p)
        {
            // Despawned peds are pruned on each check, so the served list only holds valid peds.
            servedPeds.RemoveAll(x => !Compat.Ok(x));
            return servedPeds.Contains(p);
        }

        private void MarkServed(GTA.Ped p)
        {
            if (p != null && !servedPeds.Contains(p)) servedPeds.Add(p);
        }

        private void OpenMenu(MenuKind kind, GTA.Ped target)
        {
            if (Ui.Owner != null) return;
            Ui.Owner = "drugs";
            menu = kind;
            menuTarget = target;
            sel = 0;
            qty = 1;
            // Non-dealer menus clear the dealer key, so Loyalty and InformantTip do not carry over
            // to customers.
            if (kind != MenuKind.Dealer) menuDealerKey = long.MinValue;
            // Customer markup from 1.10 to 1.45. Within 80 m of a venue it is multiplied by 1.12,
            // so a 0.5 roll gives 1.275, or 1.428 near a venue.
            premium = 1.1f + (float)rng.NextDouble() * 0.35f;
            if (MapBlips.NearVenue(Player.Character.Position, 80f)) premium *= 1.12f;
            BuildRows();
            if (kind == MenuKind.Customer) { try { Compat.Stand(target); } catch { } }
        }

        private void CloseMenu()
        {
            if (Ui.Owner == "drugs") Ui.Owner = null;
            // A customer who was stopped for the menu is sent wandering again.
            if (menu == MenuKind.Customer && Compat.Ok(menuTarget)) Compat.Wander(menuTarget);
            menu = MenuKind.None;
            menuTarget = null;
            rows.Clear();
            menuInCar = false;
        }

        // a pedestrian walks up to the car window to buy
        private void StartCarDeal(GTA.Ped pl)
        {
            if (!hasBag) { Msg("You need a duffel bag first."); return; }
            Vehicle veh = null;
            try { veh = pl.CurrentVehicle; } catch { }
            if (!Compat.Ok(veh)) return;
            float speed = 0f;
            try { speed = veh.Speed; } catch { }
            // The car must be nearly still (speed 2.5 or less) for a buyer to come over.
            if (speed > 2.5f) { Msg("Stop the car first."); return; }

            // (cos h, sin h) is perpendicular to the forward vector (-sin h, cos h) used by Fwd
            // and Facing. The two points therefore sit 1.4 m to either side of the car, at its
            // windows.
            float rad = veh.Heading * 3.1415927f / 180f;
            Vector3 dir = new Vector3((float)Math.Cos(rad), (float)Math.Sin(rad), 0f);
            Vector3 sideA = new Vector3(veh.Position.X - dir.X * 1.4f, veh.Position.Y - dir.Y * 1.4f, veh.Position.Z);
            Vector3 sideB = new Vector3(veh.Position.X + dir.X * 1.4f, veh.Position.Y + dir.Y * 1.4f, veh.Position.Z);
            GTA.Ped buyer = null;
            float bestD = 10f;
            Vector3 window = sideB;
            int seen = 0, cops = 0, ours = 0, served = 0, inCars = 0;
            GTA.Ped[] near = World.GetPeds(pl.Position, 10f);
            // Tallies skipped peds for the trace and the message. Cops, own peds, served customers
            // and peds in vehicles are skipped.
            if (near != null) foreach (GTA.Ped p in near)
            {
                if (!Compat.Ok(p) || Equals(p, pl) || Compat.Dead(p)) continue;
                seen++;
                if (Compat.IsCop(p)) { cops++; continue; }
                if (IsOurs(p)) { ours++; continue; }
                if (IsServed(p)) { served++; continue; }
                bool inVeh = false;
                try { inVeh = p.isInVehicle(); } catch { }
                if (inVeh) { inCars++; continue; }
                float da = Dist(p.Position, sideA);
                float db = Dist(p.Position, sideB);
                float d = Math.Min(da, db);
                // The nearest remaining ped within 10 m of either side is chosen, and sent to the
                // nearer window.
                if (d < bestD) { bestD = d; buyer = p; window = da < db ? sideA : sideB; }
            }
            Util.Trace("cardeal: " + seen + " peds near, skipped cops " + cops + ", ours " + ours + ", served " + served + ", in cars " + inCars + ", found " + (buyer != null));
            if (buyer == null)
            {
                Msg(seen == 0 ? "Nobody is close to the car." : "Nobody new close to the car (" + served + " already came over, " + ours + " are yours or busy, " + cops + " cops).");
                return;
            }
            carBuyer = buyer;
            // The buyer has 12 s to arrive before being dropped.
            carBuyerUntil = Environment.TickCount + 12000;
            try { buyer.Task.GoTo(window); }
            catch { try { buyer.Task.GoTo(pl); } catch { } }
            Msg("Someone is coming over to your window...");
        }

        private void UpdateCarBuyer(GTA.Ped pl, int now)
        {
            if (carBuyer == null) return;
            if (!Compat.Ok(carBuyer) || Compat.Dead(carBuyer) || now > carBuyerUntil) { carBuyer = null; return; }
            if (Ui.Owner != null) return;
            // Within 3.6 m the buyer is marked served and the in-car customer menu opens.
            if (Dist(carBuyer.Position, pl.Position) < 3.6f)
            {
                GTA.Ped buyer = carBuyer;
                carBuyer = null;
                menuInCar = true;
                MarkServed(buyer);
                OpenMenu(MenuKind.Customer, buyer);
            }
        }

        private void ValidateMenu(GTA.Ped pl)
        {
            if (menu == MenuKind.None) return;
            // Closes on a missing or dead target, a dead player, or a target more than 6 m away.
            bool close = !Compat.Ok(menuTarget) || Compat.Dead(menuTarget) || Compat.Dead(pl) || Dist(pl.Position, menuTarget.Position) > 6f;
            // A foot menu closes when the player enters a vehicle. An in-car menu closes when the
            // player gets out or drives faster than 4, a looser limit than the 2.5 needed to start
            // it.
            try { if (pl.isInVehicle() && !menuInCar) close = true; } catch { }
            if (menuInCar)
            {
                try { if (!pl.isInVehicle() || pl.CurrentVehicle.Speed > 4f) close = true; } catch { }
            }
            if (close) CloseMenu();
        }

        private void BuildRows()
        {
            rows = new List<Row>();
            if (menu == MenuKind.Dealer)
            {
                // The bag row is offered only without a bag; buying it shrinks the list on
                // rebuild.
                if (!hasBag) rows.Add(new Row { Kind = 0, Price = Cfg.BagPrice, Label = "Duffel bag (also upgrades weapon slots)" });
                // Buy price is the market price times loyalty, anger, reputation, gang and zone
                // factors, never below 60% of market. Example: price 100 with 10% loyalty and
                // anger 1.2 gives 100 × 0.9 × 1.2 = 108.
                for (int d = 0; d < 6; d++)
                    rows.Add(new Row
                    {
                        Kind = 1,
                        Arg = d,
                        Price = Math.Max(1, (int)(Price(d) * Math.Max(0.6f, (1f - Loyalty()) * AngerMul() * (1f - Rep.DealerDiscount()) * (1f - Math.Min(0.3f, Gangs.Bonus(6))) * (1f - ZoneDiscount())))),
                        Label = "BUY  " + Cfg.DrugName[d] + " [" + MarketTag(d) + "]"
                    });
                // Sell-to-dealer price is 80% of market times the own-zone bonus and the sell
                // boost, capped at 160%. Price 100 with a 1.35 boost gives 108.
                for (int d = 0; d < 6; d++)
                    rows.Add(new Row
                    {
                        Kind = 2,
                        Arg = d,
                        Price = Math.Max(1, (int)(Price(d) * Math.Min(1.6f, 0.8f * OwnBonus() * SellBoost()))),
                        Label = "SELL " + Cfg.DrugName[d] + " x" + stock[d] + " [" + MarketTag(d) + "]"
                    });
                // Health and armour prices take only the zone discount.
                rows.Add(new Row { Kind = 10, Price = (int)(Cfg.HealthPrice * (1f - ZoneDiscount())), Label = "Health pack (full health)" });
                rows.Add(new Row { Kind = 11, Price = (int)(Cfg.ArmorPrice * (1f - ZoneDiscount())), Label = "Body armour (full)" });
                // Bulk sale of the whole bag at 125% of market times bonuses, capped at 170%, and
                // 25% less at a dealer in boughtFrom. An empty bag sells for $0 plus the $250 paid
                // in Confirm.
                if (hasBag)
                {
                    int units = Total();
                    float cut = boughtFrom.Contains(menuDealerKey) ? 0.75f : 1f;
                    int value = 0;
                    for (int d = 0; d < 6; d++) value += (int)(stock[d] * Price(d) * Math.Min(1.7f, 1.25f * OwnBonus() * SellBoost()) * cut);
                    rows.Add(new Row { Kind = 8, Price = value, Label = (units > 0 ? "BULK SELL the whole bag (" + units + " units)" : "SELL the empty bag") + " - the bag is gone after" + (cut < 1f ? "  (-25%: you bought here)" : "") });
                }
            }
            else if (menu == MenuKind.Customer)
            {
                // Customer price is the market price times the rolled premium and bonuses, capped
                // at double. The "up to" figure in the label is a fixed 145% of market.
                for (int d = 0; d < 6; d++)
                {
                    int top = (int)(Price(d) * 1.45f);
                    rows.Add(new Row
                    {
                        Kind = 3,
                        Arg = d,
                        Price = Math.Max(1, (int)(Price(d) * Math.Min(2f, premium * OwnBonus() * SellBoost()))),
                        Label = "OFFER " + Cfg.DrugName[d] + " x" + stock[d] + " (up to $" + top + ") [" + MarketTag(d) + "]"
                    });
                }
            }
            else if (menu == MenuKind.Car)
            {
                for (int i = 0; i < Cfg.CarModel.Length; i++) rows.Add(new Row { Kind = 4, Arg = i, Price = Cfg.CarPrice[i], Label = "BUY " + Cfg.CarLabel[i] });
                if (carOwned)
                {
                    // Recovery is offered only when the car is wrecked or missing; selling is
                    // offered whenever a car is owned.
                    if (carWrecked || !Compat.Ok(car)) rows.Add(new Row { Kind = 6, Price = Cfg.RecoverPrice, Label = "Recover personal vehicle" });
                    rows.Add(new Row { Kind = 7, Price = CarSellValue(), Label = "SELL personal car" });
                }
            }
            // Keeps the selection inside the rebuilt list, for example after the bag row
            // disappears.
            if (sel >= rows.Count) sel = Math.Max(0, rows.Count - 1);
        }

        private void MenuKey(Keys k)
        {
            if (rows.Count == 0) { CloseMenu(); return; }
            // Up and down wrap around: with 5 rows, up from row 0 goes to (0+4)%5 = 4. Quantity
            // moves by 1 or 5 within 1 to 99.
            if (k == Keys.NumPad8) sel = (sel + rows.Count - 1) % rows.Count;
            else if (k == Keys.NumPad2) sel = (sel + 1) % rows.Count;
            else if (k == Keys.NumPad4) qty = Math.Max(1, qty - 1);
            else if (k == Keys.NumPad6) qty = Math.Min(99, qty + 1);
            else if (k == Keys.NumPad9) qty = Math.Min(99, qty + 5);
            else if (k == Keys.NumPad3) qty = Math.Max(1, qty - 5);
            else if (k == Keys.NumPad5) Confirm();
            else if (k == Keys.NumPad0 || k == Cfg.KeyInteract) CloseMenu();
        }

        private void Confirm()
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || rows.Count == 0) return;
            Row r = rows[sel];
            int d = r.Arg;
            // Per-unit rows charge the row price times qty; one-off rows charge r.Price itself.
            int total = r.Price * qty;
            switch (r.Kind)
            {
                // Buying the bag puts it on at once, and queues the outfit selector if no bag item
                // is configured.
                case 0:
                    if (Player.Money < r.Price) { Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, r.Price);
                    hasBag = true;
                    Save();
                    Anim.PickUp(pl);
                    Gear.Apply("bag", pl, true);
                    if (!Gear.Configured("bag")) pendingGear = "bag";
                    Msg("You got a duffel bag (worn on your back). Lose it if you get wasted, run out of drugs or bulk sell.");
                    break;
                case 1:
                    if (!hasBag) { Msg("Buy a duffel bag first."); return; }
                    // The room check counts the whole requested qty, so a purchase that would
                    // overfill the bag is refused outright rather than clipped.
                    if (Total() + qty > BagSize) { Msg("Your bag is full (" + BagSize + " max)."); return; }
                    if (Player.Money < total) { Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, total);
                    stock[d] += qty;
                    Save();
                    Anim.Deal(pl, true);
                    // Buying records the dealer for the bulk-sale cut and adds one deal toward
                    // loyalty.
                    if (menuDealerKey != long.MinValue)
                    {
                        boughtFrom.Add(menuDealerKey);
                        int deals;
                        dealerDeals.TryGetValue(menuDealerKey, out deals);
                        dealerDeals[menuDealerKey] = deals + 1;
                        Save();
                    }
                    Msg("Bought " + qty + " " + Cfg.DrugName[d] + " for $" + total + ".");
                    // Every dealer buy or sell raises heat through DealCrime with an 8% ambush
                    // base.
                    DealCrime(pl, 0.08f);
                    break;
                case 2:
                    if (stock[d] < qty) { Msg("You don't have that much."); return; }
                    stock[d] -= qty;
                    Bus.Earn(Player, total, 3);
                    Save();
                    Anim.Deal(pl, false);
                    Msg("Sold " + qty + " " + Cfg.DrugName[d] + " to the dealer for $" + total + ".");
                    DealCrime(pl, 0.08f);
                    break;
                // Bulk sale pays the bag's value plus $250, then LoseBag empties everything, and
                // the menu closes.
                case 8:
                    if (!hasBag) return;
                    if (r.Price > 0) Bus.Earn(Player, r.Price, 3);
                    Bus.Earn(Player, 250);
                    LoseBag("Bulk sale done: +$" + r.Price + ", plus $250 towards a new bag. You no longer have a bag - the buyer kept it.");
                    Anim.Deal(pl, false);
                    DealCrime(pl, 0.08f);
                    CloseMenu();
                    return;
                case 9:
                    Msg("Find another dealer to bulk sell to.");
                    return;
                case 10:
                    // Full health here is treated as 100; already at or above it refuses without
                    // charging.
                    if (pl.Health >= 100) { Msg("You are at full health."); return; }
                    if (Player.Money < r.Price) { Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, r.Price);
                    try { pl.Health = 100; } catch { }
                    Anim.Deal(pl, true);
                    Msg("Patched up: full health.");
                    return;
                case 11:
                    if (pl.Armor >= 100) { Msg("You already wear full armour."); return; }
                    if (Player.Money < r.Price) { Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, r.Price);
                    try { pl.Armor = 100; } catch { }
                    Anim.Deal(pl, true);
                    Msg("Body armour on: full armour.");
                    return;
                // A customer accepts 60% of offers, 45% when masked. They are marked served before
                // the roll, so a refusal cannot be retried. A quarter of refusals turn the
                // customer into a one-star witness.
                case 3:
                    {
                        if (stock[d] < qty) { Msg("You don't have that much."); return; }
                        float accept = 0.6f - (masked ? 0.15f : 0f);
                        GTA.Ped customer = menuTarget;
                        MarkServed(customer);
                        if (rng.NextDouble() < accept)
                        {
                            stock[d] -= qty;
                            Bus.Earn(Player, total, 3);
                            Save();
                            Anim.Deal(pl, false);
                            Msg("Sold " + qty + " " + Cfg.DrugName[d] + " for $" + total + ".");
                            CloseMenu();
                            DealCrime(pl, 0.12f);
                        }
                        else
                        {
                            Msg("\"Nah, get lost.\"");
                            CloseMenu();
                            if (Compat.Ok(customer) && rng.NextDouble() < 0.25) StartWitness(pl, customer, "Drug offer", 1);
                        }
                        return;
                    }
                // Needs a shop, no owned car and legal money. carOwned is set before SpawnCar so
                // the car spawns as owned; if the spawn fails, the price is added back to
                // Player.Money and ownership is undone.
                case 4:
                    if (curShop == null) return;
                    if (carOwned) { Msg("Sell your current car first."); return; }
                    if (!Bus.CanPayLegal(Player, r.Price))
                    {
                        Msg(Player.Money >= r.Price ? "The dealer won't take dirty money - launder it first (F10)." : "Not enough money.");
                        return;
                    }
                    Bus.SpendLegal(Player, r.Price);
                    carModel = Cfg.CarModel[d];
                    carColor = rng.Next(0, 90);
                    carHeading = curShop.Spot.Heading;
                    carPos = Fwd(curShop.Spot.Pos, curShop.Spot.Heading, 9f);
                    carWrecked = false;
                    carOwned = true;
                    if (!SpawnCar())
                    {
                        Player.Money += r.Price;
                        carOwned = false;
                        Msg("Could not spawn that model. Refunded.");
                        return;
                    }
                    Save();
                    Msg("Enjoy your " + Cfg.CarLabel[d] + ". It stays where you park it.");
                    break;
                case 5:
                    {
                        if (curShop == null || !Compat.Ok(car) || Dist(car.Position, curShop.Spot.Pos) > 30f) { Msg("Bring the car to the dealership first."); return; }
                        if (!Bus.CanPayLegal(Player, r.Price)) { Msg("Clean money only (launder first with F10)."); return; }
                        Bus.SpendLegal(Player, r.Price);
                        int col = rng.Next(0, 90);
                        if (col == carColor) col = (col + 7) % 90;
                        carColor = col;
                        Compat.Paint(car, carColor);
                        Save();
                        Msg("Car resprayed - the police won't recognise it anymore.");
                        break;
                    }
                // The old car is deleted and the new one spawned in front of the dealership before
                // charging, so a failed spawn costs nothing.
                case 6:
                    if (!Bus.CanPayLegal(Player, r.Price)) { Msg("Clean money only (launder first with F10)."); return; }
                    if (curShop == null) return;
                    carPos = Fwd(curShop.Spot.Pos, curShop.Spot.Heading, 9f);
                    carHeading = curShop.Spot.Heading;
                    if (Compat.Ok(car)) { try { car.Delete(); } catch { } }
                    carWrecked = false;
                    if (!SpawnCar()) { Msg("Could not spawn the car."); return; }
                    Bus.SpendLegal(Player, r.Price);
                    Save();
                    Msg("Your car is back at the dealership.");
                    break;
                case 7:
                    // The sale price is added straight to Player.Money, and the car and its blip
                    // are removed.
                    Player.Money += r.Price;
                    if (Compat.Ok(car)) { try { car.Delete(); } catch { } }
                    try { if (carBlip != null) carBlip.Delete(); } catch { }
                    carBlip = null; car = null; carOwned = false; carWrecked = false;
                    Save();
                    Msg("Car sold for $" + r.Price + ".");
                    break;
            }
            // Rows are rebuilt after any completed action, so stock counts and prices stay
            // current.
            BuildRows();
        }

        private int CarSellValue()
        {
            // Resale is 60% of the catalogue price. The gifted faggio, which is not in the
            // catalogue, sells for $400, and any other unknown model for $10000.
            for (int i = 0; i < Cfg.CarModel.Length; i++) if (Cfg.CarModel[i] == carModel) return (int)(Cfg.CarPrice[i] * 0.6f);
            return carModel == "faggio" ? 400 : 10000;
        }

        private void DealCrime(GTA.Ped pl, float ambushChance)
        {
            // Every deal adds dealing reputation, reduces Bus trust, can fire an armed sting, adds
            // area heat and can trigger an informant tip.
            Rep.Add("dealing", 0.4f);
            if (Bus.TrustHit != null) Bus.TrustHit(1f, "a deal");
            StingIllegal(pl);
            Raids.AddHeat(pl.Position, 4f);
            InformantTip(pl, Environment.TickCount);
            // A cop within 18 m in sight gives one star; otherwise nearby pedestrians may become
            // witnesses at a 35% chance each.
            if (CopWithSight(pl, 18f) != null) { RaiseWanted(1, "A cop saw the deal!"); MarkSuspect(pl, 1, masked); }
            else AddWitnesses(pl, "Drug deal", 1, 30f, 0.35f, 0);
            bool ownTurf = Bus.OwnsHere != null && Bus.OwnsHere();
            // On the player's own turf there are no gang reactions or ambush rolls.
            if (ownTurf) return;
            bool gangSaw = false;
            GTA.Ped[] near = World.GetPeds(pl.Position, 45f);
            // Gang members within 45 m who pass Compat.Spotted are set fighting the player. Only
            // when none spot the deal does the ambush roll happen.
            if (near != null) foreach (GTA.Ped p in near)
            {
                if (!Compat.Ok(p) || Equals(p, pl) || Compat.Dead(p) || IsOurs(p) || !Compat.IsGang(p)) continue;
                if (!Compat.Spotted(p, pl)) continue;
                Util.Fight(p, pl);
                gangSaw = true;
            }
            if (gangSaw) Game.DisplayText("A gang spotted you dealing on their turf!", 4000);
            else if (rng.NextDouble() < ambushChance * 2f) SpawnAmbush(pl, rng.Next(2, 4), null);
        }

        // ---------------- police ----------------
        private void UpdatePolice(GTA.Ped pl, int now)
        {
            int stars = Player.WantedLevel;
            // When stars first appear, the current position and a suspect record are taken as the
            // chase start.
            if (stars > lastWanted && lastWanted == 0) { lastCopSeen = now; lastCopPos = pl.Position; MarkSuspect(pl, stars, masked); }
            if (stars > peakStars) peakStars = stars;
            // When stars drop to zero, the chase ends and a search zone opens.
            if (stars == 0 && lastWanted > 0) EndChase(now);
            lastWanted = stars;

            // A cop must keep sight for a moment within 32 m scaled by SightScale. Example: no
            // stars, outside any search area and at night gives 32 × 0.6 × 0.7 ≈ 13.4 m.
            GTA.Ped watcher = CopWithSight(pl, 32f * SightScale(pl), true);
            // Any cop within 7 m also counts as seeing, or within 12 m when wanted or inside a
            // search area.
            bool seen = watcher != null || CopNearby(pl, Player.WantedLevel == 0 && !InSearchArea(pl, now) ? 7f : 12f);
            // Any cop within 70 m refreshes lastCopSeen, which keeps the escape timer from running
            // out.
            if (seen || CopNearby(pl, SceneRadius)) { lastCopSeen = now; lastCopPos = pl.Position; }
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            bool weaponDrawn = Compat.Armed(pl) && !inVeh;

            // Scenes expire after four minutes, and their blips go with them.
            for (int i = scenes.Count - 1; i >= 0; i--)
                if (now - scenes[i].At > SceneMs) { Util.DropBlip(ref scenes[i].B); scenes.RemoveAt(i); }

            UpdateSuspicion(pl, now);
            // Each update inside a scene with no stars adds 500 ms of loitering. After 25 s, any
            // cop within 150 m counts as sweeping the area and spots the player.
            bool atScene = Player.WantedLevel == 0 && NearScene(now) != null;
            loiterMs = atScene ? loiterMs + 500 : Math.Max(0, loiterMs - 1000);
            loiterSpot = false;
            if (atScene && loiterMs >= 25000 && !seen && CopNearby(pl, 150f)) { seen = true; loiterSpot = true; }
            // Spotting turns into stars only with no stars yet, outside turf wars, raids and
            // pauses, and not during police work.
            if (seen && Player.WantedLevel == 0 && !Bus.TurfWar && !Bus.RaidFight && !Director.Paused && !vigActive) EvaluateSpotted(pl, now, weaponDrawn);

            if (Bus.Shooting()) { Bus.LastOwnHeat = now; lastShotAt = now; }
            // Gunfire counts as a crime at most every 5 s, heard over Bus.HearCivs (at least 12
            // m). The witness chance is 50% with a silencer and 80% without.
            if (Bus.Shooting() && Cool("gunfire", 5000, now)) Crime(pl, "Gunfire", 1, Math.Max(12f, Bus.HearCivs), Bus.Silenced ? 0.5f : 0.8f);
            if (Bus.Shooting())
            {
                NarrowScenes(pl, now);
                // With no witness running, someone who only heard the shots may call, at most
                // every 20 s.
                if (witnesses.Count == 0 && Cool("heard", 20000, now)) HeardWitness(pl, now);
                // gunfire heard by cops without sight: a vague report somewhere around you
                if (Cool("noise", 15000, now) && CopNearby(pl, Bus.HearCops) && CopWithSight(pl, 32f) == null)
                {
                    // Cops that hear shots but do not see the player place a vague 110 m scene 70
                    // to 140 m away in a random direction, at most every 15 s.
                    double ang = rng.NextDouble() * Math.PI * 2;
                    float dist = SceneRadius + (float)rng.NextDouble() * SceneRadius;
                    ReportScene("Shots heard", 1, new Vector3(pl.Position.X + (float)Math.Cos(ang) * dist, pl.Position.Y + (float)Math.Sin(ang) * dist, pl.Position.Z), null, now, 110f);
                }
            }

            // Looks for fresh bodies out to 350 m for 4 s after a shot, otherwise within 40 m.
            // deadSeen makes each body count once.
            float seenRange = now - lastShotAt < 4000 ? 350f : 40f;
            GTA.Ped[] nearby = World.GetPeds(pl.Position, seenRange);
            if (nearby != null) foreach (GTA.Ped np in nearby)
            {
                if (!Compat.Ok(np) || Equals(np, pl)) continue;
                if (Compat.Dead(np) && !deadSeen.Contains(np))
                {
                    deadSeen.Add(np);
                    if (deadSeen.Count > 80) deadSeen.RemoveAt(0);
                    if (Compat.DamagedBy(np, pl)) OnPlayerKill(pl, np, now);
                }
            }
            UpdateBodies(pl, now);

            bool recognized = Recognized(pl, now);
            if (seen && recognized)
            {
                // A recognised suspect is raised back to at least the stars stored in the
                // description.
                int want = Math.Max(1, suspect.Stars);
                if (Player.WantedLevel < want) RaiseWanted(want, "The police recognised you!");
            }

            stars = Player.WantedLevel;
            // Unseen with stars: masked players lose the police after 15 s without a cop near.
            // Unrecognised ones need 40 s. A recognised, unmasked player is not cleared here.
            if (stars > 0 && !seen)
            {
                int since = now - lastCopSeen;
                if ((masked && since > 15000) || (!recognized && since > 40000))
                {
                    EndChase(now);
                    Player.WantedLevel = 0;
                    lastWanted = 0;
                    Game.DisplayText("You lost the police.", 3500);
                }
            }
            // The search zone's end is announced once, and then the zone's blips are removed.
            if (hotUntil != 0 && now >= hotUntil)
            {
                hotUntil = 0;
                HideHotBlip();
                Game.DisplayText("The heat is off - you can walk around safely again.", 4000);
            }

            // Builds the HUD police line: a search-zone countdown, or a scene alert for the
            // nearest active scene with its remaining seconds and whether the player is inside.
            if (Player.WantedLevel == 0)
            {
                if (now < hotUntil)
                {
                    bool inside = Dist(pl.Position, hotCenter) < hotRadius;
                    policeState = "HOT " + (hotUntil - now) / 1000 + "s  " + (inside ? "INSIDE search zone" : "outside zone (safe)");
                }
                else policeState = "CLEAR";
                Scene sc = ActiveScene(now, 100000f);
                if (sc != null)
                    policeState = "ALERT " + (SceneMs - (now - sc.At)) / 1000 + "s  scene " + (int)Dist(pl.Position, sc.Pos) + " m away"
                        + (sc.Radius > SceneRadius ? "  [search area " + (int)sc.Radius + " m]" : "")
                        + (Dist(pl.Position, sc.Pos) < sc.Radius ? (loiterMs >= 10000 ? "  - cops are sweeping the area!" : "  - LEAVE, cops spot you here") : "");
            }
            else if (seen) policeState = "SPOTTED";
            else policeState = "SEARCHING " + Math.Max(0, (now - lastCopSeen) / 1000) + "s";
            // Appended last so a pending witness shows in every police state.
            if (witnesses.Count > 0) policeState += "  |  REPORT PENDING";
        }

        private void ReportScene(string crime, int stars, GTA.Vector3 pos, Suspect desc, int now, float radius = 0f)
        {
            // No reports during turf wars, raids or pauses, so those fights leave no scenes.
            if (Bus.TurfWar || Bus.RaidFight || Director.Paused) return;
            Bus.ReportCount++;
            Raids.AddHeat(pos, 6f);
            Scene sc = new Scene { Pos = pos, Stars = Math.Max(1, stars), At = now, Radius = radius > 0f ? radius : SceneRadius };
            // A normal scene marks bodies within 30 m as reported, so UpdateBodies does not report
            // them again. Wide fuzzy scenes pass a radius and skip this.
            if (radius <= 0f) foreach (Body b in bodies) if (Dist(b.Pos, pos) < 30f) b.Reported = true;
            try
            {
                sc.B = Blip.AddBlip(pos);
                if (sc.B != null)
                {
                    sc.B.Color = BlipColor.Orange;
                    Util.NameBlip(sc.B, "Scanner - " + crime);
                }
            }
            catch { }
            scenes.Add(sc);
            // At most six scenes are kept; the oldest is dropped first along with its blip.
            if (scenes.Count > 6) { Util.DropBlip(ref scenes[0].B); scenes.RemoveAt(0); }
            // A description makes this the stored suspect and opens a search zone around the
            // scene. The suspect expires together with the zone.
            if (desc != null)
            {
                suspect = desc;
                StartHot(stars, pos, now);
                suspect.Expires = hotUntil;
            }
            Game.DisplayText(crime + " - reported to the police" + (desc == null ? " (no description)" : " (description given)") + ". Get away from the scene and put the weapon away.", 5500);
        }

        /// <summary>
        /// Nearest active scene whose radius contains the player, or null.
        /// </summary>
        private Scene NearScene(int now)
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return null;
            Scene best = null;
            float bestD = 1e9f;
            foreach (Scene sc in scenes)
            {
                if (now - sc.At > SceneMs) continue;
                float d = Dist(pl.Position, sc.Pos);
                if (d < sc.Radius && d < bestD) { bestD = d; best = sc; }
            }
            return best;
        }

        /// <summary>
        /// Nearest active scene within maxDist regardless of its radius; UpdatePolice passes 100000
        /// to find any scene.
        /// </summary>
        private Scene ActiveScene(int now, float maxDist)
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return null;
            Scene best = null;
            float bestD = maxDist;
            foreach (Scene sc in scenes)
            {
                if (now - sc.At > SceneMs) continue;
                float d = Dist(pl.Position, sc.Pos);
                if (d < bestD) { bestD = d; best = sc; }
            }
            return best;
        }

        // speeding, crashing, climbing or jumping looks suspicious for a while
        private void UpdateSuspicion(GTA.Ped pl, int now)
        {
            // Speeding above 23, a health drop of 80 or more in the same vehicle between checks,
            // climbing, or being in the air marks the player suspicious for 8 s.
            bool odd = false;
            try
            {
                if (pl.isInVehicle())
                {
                    Vehicle v = pl.CurrentVehicle;
                    if (Compat.Ok(v))
                    {
                        if (v.Speed > 23f) odd = true;
                        float health = v.Health;
                        // Health is compared only within the same vehicle; switching cars or
                        // leaving one resets the reference.
                        if (lastVeh != null && Equals(v, lastVeh) && lastVehHealth - health >= 80f) odd = true;
                        lastVeh = v;
                        lastVehHealth = health;
                    }
                }
                else
                {
                    lastVeh = null;
                    if (Function.Call<bool>("IS_PLAYER_CLIMBING", Player)) odd = true;
                    if (Function.Call<bool>("IS_CHAR_IN_AIR", Compat.A(pl))) odd = true;
                }
            }
            catch { }
            if (odd) suspiciousUntil = now + 8000;
        }

        /// <summary>
        /// Picks one reason in priority order: a drawn weapon on foot (1 star), being inside a
        /// scene (that scene's stars), acting suspiciously within 600 m of a scene, a dye-pack tag
        /// (2 stars), or being recognised.
        /// </summary>
        private void EvaluateSpotted(GTA.Ped pl, int now, bool weaponDrawn)
        {
            string why = null;
            int stars = 1;
            if (weaponDrawn) why = "A cop spotted your weapon!";
            else
            {
                Scene near = NearScene(now);
                if (near != null)
                {
                    why = loiterSpot ? "The police swept the area and found you hanging around!" : "A cop saw you leaving the crime scene!";
                    stars = near.Stars;
                }
                else
                {
                    Scene active = ActiveScene(now, 600f);
                    if (active != null && now < suspiciousUntil) { why = "You acted suspiciously and a cop spotted you!"; stars = active.Stars; }
                    else if (now < Bus.TaggedUntil) { why = "The dye pack on the money gave you away!"; stars = 2; }
                    else if (Recognized(pl, now)) { why = "The police recognised you!"; stars = Math.Max(1, suspect.Stars); }
                }
            }
            if (why == null) return;
            RaiseWanted(stars, why);
            MarkSuspect(pl, stars, masked);
        }

        private void EndChase(int now)
        {
            // The zone is sized by the chase's peak stars and centred where a cop last saw the
            // player. peakStars is cleared so the same chase cannot open two zones.
            if (peakStars <= 0) return;
            int stars = peakStars;
            peakStars = 0;
            StartHot(stars, lastCopPos, now);
            if (suspect != null) suspect.Expires = hotUntil;
        }

        private void StartHot(int stars, GTA.Vector3 center, int now)
        {
            // Stars are clamped to 1 to 6. Three stars give a zone of 30 + 120 = 150 s and 100 +
            // 160 = 260 m.
            int s = Math.Max(1, Math.Min(6, stars));
            hotUntil = now + (30 + 60 * (s - 1)) * 1000;
            hotRadius = 100f + 80f * (s - 1);
            hotCenter = center;
            HideHotBlip();
            ShowRing(ref hotRing, hotCenter, hotRadius, "Police search area");
            Game.DisplayText("Police search zone active for " + (hotUntil - now) / 1000 + " s - stay out of it or change your look.", 5000);
        }

        private void HideHotBlip()
        {
            Util.DropBlip(ref hotBlip);
            DropRing(ref hotRing);
        }

        /// <summary>
        /// Replaces any old ring with 16 to 30 grey blips, one per 10 m of radius: 260 m gives 26
        /// blips and 100 m gives the minimum 16.
        /// </summary>
        private void ShowRing(ref List<GTA.Blip> ring, GTA.Vector3 c, float radius, string name)
        {
            DropRing(ref ring);
            ring = new List<GTA.Blip>();
            int count = Math.Max(16, Math.Min(30, (int)(radius / 10f)));
            for (int i = 0; i < count; i++)
            {
                double ang = i * Math.PI * 2 / count;
                try
                {
                    GTA.Blip b = Blip.AddBlip(new Vector3(c.X + (float)Math.Cos(ang) * radius, c.Y + (float)Math.Sin(ang) * radius, c.Z));
                    if (b != null)
                    {
                        b.Color = BlipColor.Grey;
                        b.Scale = 0.5f;
                        ring.Add(b);
                    }
                }
                catch { }
            }
        }

        private static void DropRing(ref List<GTA.Blip> ring)
        {
            // Each blip is deleted on its own, so one failure does not stop the rest; the list is
            // then dropped.
            if (ring != null) foreach (GTA.Blip b in ring) { try { b.Delete(); } catch { } }
            ring = null;
        }

        private bool InSearchArea(GTA.Ped pl, int now)
        {
            // Inside an active search zone, or within the radius of an active scene.
            if (now < hotUntil && Dist(pl.Position, hotCenter) <= hotRadius) return true;
            return NearScene(now) != null;
        }

        /// <summary>
        /// Heading 0 faces +Y, giving the forward vector (-sin h, cos h). The normalised dot
        /// product is compared with cos of the half angle. 65° needs a dot of at least 0.42; 100°
        /// accepts anything but a 160° wedge behind the viewer. Targets within 2.5 m, and any
        /// error, count as facing.
        /// </summary>
        private static bool Facing(GTA.Ped viewer, GTA.Vector3 target, float halfAngleDeg)
        {
            try
            {
                float h = viewer.Heading * 3.1415927f / 180f;
                float dx = target.X - viewer.Position.X;
                float dy = target.Y - viewer.Position.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                if (len < 2.5f) return true;
                float dot = (-(float)Math.Sin(h) * dx + (float)Math.Cos(h) * dy) / len;
                return dot >= (float)Math.Cos(halfAngleDeg * Math.PI / 180.0);
            }
            catch { return true; }
        }

        // a cop that sees you; with hold the sight must last a moment first
        private GTA.Ped CopWithSight(GTA.Ped pl, float range, bool hold = false)
        {
            // Memos not refreshed in 1.5 s are purged, so losing sight for longer restarts the
            // hold timer.
            int now = Environment.TickCount;
            sightMemos.RemoveAll(s => now - s.Last > 1500 || !Compat.Ok(s.Cop));
            GTA.Ped[] peds = World.GetPeds(pl.Position, range);
            if (peds == null) return null;
            GTA.Ped held = null;
            foreach (GTA.Ped c in peds)
            {
                if (!Compat.Ok(c) || Compat.Dead(c) || !Compat.IsCop(c)) continue;
                float d = Dist(c.Position, pl.Position);
                bool close = hold && d <= 14f;
                // With hold, a cop within 14 m only needs to face the player within 100°. Every
                // other case needs Compat.Spotted and facing within 65°.
                if (close ? !Facing(c, pl.Position, 100f) : (!Compat.Spotted(c, pl) || !Facing(c, pl.Position, 65f))) continue;
                // Without hold, the first qualifying cop is returned at once.
                if (!hold) return c;
                SightMemo memo = null;
                foreach (SightMemo m in sightMemos) if (Equals(m.Cop, c)) { memo = m; break; }
                if (memo == null) { memo = new SightMemo { Cop = c, Since = now }; sightMemos.Add(memo); }
                memo.Last = now;
                // The sight must be held 600 ms up close or 900 ms farther away. The last held cop
                // found is returned, or null while every sight is still young.
                if (now - memo.Since >= (close ? 600 : 900)) held = c;
            }
            return held;
        }

        private bool CopNearby(GTA.Ped pl, float range)
        {
            GTA.Ped[] peds = World.GetPeds(pl.Position, range);
            if (peds == null) return false;
            // Any live cop within range counts; sight is not checked here.
            foreach (GTA.Ped c in peds) if (Compat.Ok(c) && !Compat.Dead(c) && Compat.IsCop(c)) return true;
            return false;
        }

        private void RaiseWanted(int stars, string msg)
        {
            // Only raises, never lowers, and not during turf wars, raids or pauses. It also
            // restarts the escape timer through lastCopSeen.
            if (Bus.TurfWar || Bus.RaidFight || Director.Paused) return;
            if (Player.WantedLevel >= stars) return;
            Bus.LastOwnHeat = Environment.TickCount;
            Player.WantedLevel = stars;
            lastCopSeen = Environment.TickCount;
            Game.DisplayText(msg, 4000);
        }

        private Suspect MakeSuspect(GTA.Ped pl, int stars)
        {
            Suspect s = new Suspect();
            s.Look = Compat.Look(pl);
            // Stars are kept between 1 and 3, and the record lasts eight minutes. The vehicle and
            // its paint are stored when the player is in a vehicle.
            s.Stars = Math.Max(1, Math.Min(3, stars));
            s.Expires = Environment.TickCount + 480000;
            s.Veh = null;
            s.VehColor = -1;
            try
            {
                if (pl.isInVehicle())
                {
                    s.Veh = pl.CurrentVehicle;
                    s.VehColor = Compat.PaintOf(s.Veh);
                }
            }
            catch { }
            return s;
        }

        private void MarkSuspect(GTA.Ped pl, int stars, bool wasMasked)
        {
            // While masked, the previous description is kept rather than replaced.
            if (wasMasked) return;
            suspect = MakeSuspect(pl, stars);
        }

        /// <summary>
        /// Returns true and starts the cooldown when the key is free; otherwise returns false
        /// without extending it.
        /// </summary>
        private bool Cool(string key, int ms, int now)
        {
            int until;
            if (cool.TryGetValue(key, out until) && now < until) return false;
            cool[key] = now + ms;
            return true;
        }

        // ---------------- witnesses ----------------
        private void AddWitnesses(GTA.Ped pl, string crime, int stars, float range, float chance, int minMs)
        {
            int now = Environment.TickCount;
            // Only one witness at a time, and none within 30 s of the last one started.
            if (witnesses.Count > 0 || now < nextWitnessAt) return;
            GTA.Ped[] peds = World.GetPeds(pl.Position, range);
            if (peds == null) return;
            GTA.Ped best = null;
            float bestD = 1e9f;
            foreach (GTA.Ped p in peds)
            {
                if (!Compat.Ok(p) || Equals(p, pl) || Compat.Dead(p) || Compat.IsCop(p) || IsOurs(p)) continue;
                // A pedestrian counts as having seen the crime when Compat.Spotted passes or they
                // are within 10 m. Each then passes the chance roll on its own, so 0.35 keeps
                // about a third. The nearest survivor becomes the witness.
                bool saw = Compat.Spotted(p, pl) || Dist(p.Position, pl.Position) < 10f;
                if (!saw) continue;
                if (rng.NextDouble() > chance) continue;
                float d = Dist(p.Position, pl.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best != null) StartWitness(pl, best, crime, stars, true, minMs);
        }

        private void StartWitness(GTA.Ped pl, GTA.Ped p, string crime, int stars)
        {
            StartWitness(pl, p, crime, stars, true, 0);
        }

        private void StartWitness(GTA.Ped pl, GTA.Ped p, string crime, int stars, bool announce, int minMs)
        {
            int now = Environment.TickCount;
            if (witnesses.Count > 0 || now < nextWitnessAt || HasWitness(p)) return;
            // Blocks the next witness for 30 s from this one's start.
            nextWitnessAt = now + 30000;
            Witness w = new Witness();
            w.P = p;
            w.Crime = crime;
            w.Stars = stars;
            w.Masked = masked;
            w.ScenePos = pl.Position;
            // The description is taken at the moment of the crime; a mask at that moment leaves
            // the report without one.
            w.Susp = masked ? null : MakeSuspect(pl, stars);
            // The call lasts 8 to 12 s, or longer when minMs asks for it. The hold-up passes
            // 10000, so that call takes at least 10 s.
            int callMs = Math.Max(minMs, rng.Next(8000, 12000));
            w.End = now + callMs;
            Compat.Phone(p, callMs);
            try
            {
                w.B = p.AttachBlip();
                w.B.Color = BlipColor.Yellow;
                Util.NameBlip(w.B, "Witness");
            }
            catch { }
            witnesses.Add(w);
            // A payoff may be taken the moment the witness appears; UpdateWitnesses then ends the
            // call on its next run.
            TryPayOffWitness(w);
            if (announce) Game.DisplayText("A witness is calling the police! Silence them before the call goes through.", 4500);
        }

        private bool HasWitness(GTA.Ped p)
        {
            foreach (Witness w in witnesses) if (w.P != null && Equals(w.P, p)) return true;
            return false;
        }

        private void TryPayOffWitness(Witness w)
        {
            // Payoffs need Rep.Dip above 0.01 and at least $400. The chance is 5% plus 10% of Dip,
            // so 0.5 gives 10%, and the amount is $150 to $400.
            float dip = Rep.Dip();
            if (dip <= 0.01f || Player.Money < 400) return;
            if (rng.NextDouble() >= 0.05 + 0.1 * dip) return;
            int paid = rng.Next(150, 401);
            Bus.SpendBlack(Player, paid);
            w.PaidOff = true;
            w.Paid = paid;
            Rep.StyleAddCapped("payoff", 0.5f, 3f, 3600000, "paid off a witness");
        }

        private void UpdateWitnesses(GTA.Ped pl, int now)
        {
            for (int i = witnesses.Count - 1; i >= 0; i--)
            {
                Witness w = witnesses[i];
                bool silenced = false, called = false, ran = false;
                int paid = 0;
                // A witness who is gone, dead or hurt by the player is silenced. One whose time
                // ran out has called, and that takes priority over intimidation or payment.
                if (!Compat.Ok(w.P) || Compat.Dead(w.P)) silenced = true;
                else if (Compat.DamagedBy(w.P, pl)) silenced = true;
                else if (now >= w.End) called = true;
                if (!silenced && !called && w.Intimidated) { silenced = true; ran = true; Util.Flee(w.P, pl); }
                if (!silenced && !called && w.PaidOff) { silenced = true; paid = w.Paid; }
                if (!silenced && !called)
                {
                    // Elapsed seconds since the last run, capped at one. Aiming while armed within
                    // 15 m builds scare, and 1.5 s of it makes the witness flee; without aiming,
                    // scare decays at half that rate.
                    float dt = Math.Min(1f, (now - lastWitnessCheck) / 1000f);
                    if (Compat.Armed(pl) && Dist(w.P.Position, pl.Position) < 15f && Compat.AimedAt(Player, w.P))
                    {
                        w.Scare += dt;
                        if (w.Scare >= 1.5f) { silenced = true; ran = true; Util.Flee(w.P, pl); }
                    }
                    else w.Scare = Math.Max(0f, w.Scare - dt * 0.5f);
                }
                // A completed call becomes a scanner scene at the crime position, using the
                // witness's own radius and description.
                if (called) ReportScene(w.Crime, w.Stars, w.ScenePos, w.Susp, now, w.Radius);
                else if (ran) Game.DisplayText("The witness dropped the phone and ran!", 3000);
                else if (paid > 0) Game.DisplayText("A witness took $" + paid + " and forgot what he saw.", 3500);
                else if (silenced) Game.DisplayText("A witness was silenced.", 2500);
                // Finished witnesses lose their blip and are handed back to the game. Those who
                // ran keep fleeing instead of being told to wander.
                if (called || silenced)
                {
                    try { if (w.B != null) w.B.Delete(); } catch { }
                    if (Compat.Ok(w.P))
                    {
                        if (!ran) Compat.Wander(w.P);
                        try { w.P.NoLongerNeeded(); } catch { }
                    }
                    witnesses.RemoveAt(i);
                }
            }
            lastWitnessCheck = now;
        }

        private void HeardWitness(GTA.Ped pl, int now)
        {
            // Picks the nearest civilian within hearing range (at least 8 m) and lets them call
            // 60% of the time.
            if (witnesses.Count > 0 || now < nextWitnessAt) return;
            GTA.Ped[] peds = World.GetPeds(pl.Position, Math.Max(8f, Bus.HearCivs));
            if (peds == null) return;
            GTA.Ped best = null;
            float bestD = 1e9f;
            foreach (GTA.Ped p in peds)
            {
                if (!Compat.Ok(p) || Equals(p, pl) || Compat.Dead(p) || Compat.IsCop(p) || IsOurs(p)) continue;
                float d = Dist(p.Position, pl.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best == null || rng.NextDouble() > 0.6) return;
            StartWitness(pl, best, "Shots heard", 1, false, 0);
            // StartWitness may refuse, so the new witness is only adjusted when one was actually
            // added.
            if (witnesses.Count == 0) return;
            Witness w = witnesses[witnesses.Count - 1];
            double ang = rng.NextDouble() * Math.PI * 2;
            float dist = 40f + (float)rng.NextDouble() * 40f;
            // A caller who only heard shots gives no description. The scene lands 40 to 80 m away
            // with a 200 m radius, and NarrowScenes can tighten it.
            w.Susp = null;
            w.ScenePos = new Vector3(pl.Position.X + (float)Math.Cos(ang) * dist, pl.Position.Y + (float)Math.Sin(ang) * dist, pl.Position.Z);
            w.Radius = 200f;
            Game.DisplayText("Someone heard the shots and is calling the police.", 3500);
        }

        // ---------------- keys / drawing ----------------
        private void ToggleMask()
        {
            masked = !masked;
            Bus.Masked = masked;
            Gear.Apply("mask", Player.Character, masked);
            // The first time the mask goes on with no mask item configured, the outfit selector is
            // queued to pick one.
            if (masked && !Gear.Configured("mask"))
            {
                pendingGear = "mask";
                Game.DisplayText("Mask ON - first time: the outfit selector opens: find your balaclava, then 5 > mark it.", 4500);
            }
            else Game.DisplayText(masked ? "Mask ON - witnesses can't identify you." : "Mask OFF", 2500);
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                // While a menu is open every key goes to MenuKey, so the mask, interact and
                // respray keys do nothing.
                if (menu != MenuKind.None) { MenuKey(k); return; }
                if (k == Cfg.KeyMask) ToggleMask();
                else if (k == Cfg.KeyInteract) Interact();
                else if (k == Cfg.KeyRespray)
                {
                    GTA.Ped pl = Player.Character;
                    if (Compat.Ok(pl) && !Compat.Dead(pl)) TryRespray(pl);
                }
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        /// <summary>
        /// Greedy word wrap: a word that would push a line past width starts a new line.
        /// Continuation lines begin with two spaces that count toward the width. Empty words from
        /// double spaces are skipped.
        /// </summary>
        private static void WrapInto(List<string> l, string text, int width)
        {
            string line = "";
            foreach (string word in text.Split(' '))
            {
                if (word.Length == 0) continue;
                if (line.Length + word.Length + 1 > width && line.Length > 0) { l.Add(line); line = "  " + word; }
                else line = line.Length == 0 ? word : line + " " + word;
            }
            if (line.Length > 0) l.Add(line);
        }

        private void OnDraw(object sender, GTA.GraphicsEventArgs e)
        {
            Crumb.Set("D:GTA4Overhaul");
            try
            {
                DrawSprayHint(e);
                List<string> lines = new List<string>();
                if (hasBag) lines.Add("BAG " + Total() + "/" + BagSize + "  W" + stock[0] + " L" + stock[1] + " A" + stock[2] + " S" + stock[3] + " C" + stock[4] + " H" + stock[5]);
                else lines.Add("No duffel bag (buy one from a dealer)");
                lines.Add("MASK: " + (masked ? "ON" : "off") + (Bus.Silenced ? "   SILENCER" : "") + (Areas.CurrentIsland == 3 ? "   ALGONQUIN +50%" : ""));
                WrapInto(lines, "POLICE: " + policeState, 36);
                if (witnesses.Count > 0) lines.Add("WITNESSES CALLING: " + witnesses.Count);
                // The car-event state is shown only while stolen or seized on the road.
                if (carState == 1) lines.Add("!! YOUR CAR WAS STOLEN - follow the red blip");
                else if (carState == 2) lines.Add("!! POLICE HAVE YOUR CAR - intercept it");
                GTA.Ped pl = Player.Character;
                if (Compat.Ok(pl))
                {
                    // Distance to the nearest dealer still spawned, if there is any.
                    float nearest = -1f;
                    foreach (Npc n in dealers) if (Compat.Ok(n.P))
                    {
                        float d = Dist(n.P.Position, pl.Position);
                        if (nearest < 0f || d < nearest) nearest = d;
                    }
                    if (nearest >= 0f) lines.Add("Nearest dealer: " + (int)nearest + " m");
                }
                Ui.Left(e, 0, lines);

                if (menu != MenuKind.None && rows.Count > 0)
                {
                    List<string> box = new List<string>();
                    string title = menu == MenuKind.Dealer ? "DEALER" : menu == MenuKind.Customer ? "CUSTOMER" : "DEALERSHIP";
                    // The header shows cash and quantity, plus the loyalty discount and the
                    // hold-up price rise when they apply at a dealer.
                    box.Add(title + "   Cash $" + Player.Money + "   Qty x" + qty
                        + (menu == MenuKind.Dealer && Loyalty() > 0f ? "   Regular -" + (int)Math.Round(Loyalty() * 100f) + "%" : "")
                        + (menu == MenuKind.Dealer && AngerMul() > 1f ? "   Word got around: +20%" : ""));
                    for (int i = 0; i < rows.Count; i++)
                    {
                        Row r = rows[i];
                        // Per-unit rows show the unit price and the total for the current
                        // quantity.
                        string price = (r.Kind == 1 || r.Kind == 2 || r.Kind == 3) ? "  $" + r.Price + " ea = $" + (r.Price * qty) : r.Kind == 9 ? "" : "  $" + r.Price;
                        box.Add((i == sel ? "> " : "   ") + r.Label + price);
                    }
                    box.Add("NumPad: 8/2 select  4/6 qty (9/3 = 5)  5 confirm  0 close");
                    Ui.MenuBox(e, box);
                }
            }
            catch { }
        }

        // ---------------- save / load ----------------
        private static string SavePath
        {
            get { return Path.Combine(Game.InstallFolder, "GTA4Overhaul.sav"); }
        }

        /// <summary>
        /// Round-trip format with invariant culture, so coordinates reload exactly and always use a
        /// dot as the decimal point.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static float P(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rewrites the whole save as key=value lines: bag, mask and gift flags, d0 to d5 stock,
        /// one dl=key;count per dealer, and car=model;colour;x;y;z;heading;wrecked when a car is
        /// owned. Write errors are only logged.
        /// </summary>
        private void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("bag=" + (hasBag ? 1 : 0));
                sb.AppendLine("mask=" + (masked ? 1 : 0));
                sb.AppendLine("gift=" + (mopedGifted ? 1 : 0));
                for (int i = 0; i < 6; i++) sb.AppendLine("d" + i + "=" + stock[i]);
                foreach (KeyValuePair<long, int> kv in dealerDeals) sb.AppendLine("dl=" + kv.Key + ";" + kv.Value);
                if (carOwned) sb.AppendLine("car=" + string.Join(";", new string[] { carModel, carColor.ToString(), F(carPos.X), F(carPos.Y), F(carPos.Z), F(carHeading), carWrecked ? "1" : "0" }));
                File.WriteAllText(SavePath, sb.ToString());
            }
            catch (Exception ex) { Log("Save: " + ex.Message); }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(SavePath)) return;
                // Lines without '=' are skipped, and any parse error ends loading with what was
                // read so far.
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq);
                    string val = line.Substring(eq + 1);
                    if (key == "bag") hasBag = val == "1";
                    else if (key == "mask") { masked = val == "1"; Bus.Masked = masked; }
                    else if (key == "gift") mopedGifted = val == "1";
                    else if (key.Length == 2 && key[0] == 'd' && key != "dl")
                    {
                        int d = key[1] - '0';
                        if (d >= 0 && d < 6) stock[d] = int.Parse(val);
                    }
                    else if (key == "dl")
                    {
                        string[] p = val.Split(';');
                        dealerDeals[long.Parse(p[0])] = int.Parse(p[1]);
                    }
                    else if (key == "car")
                    {
                        string[] p = val.Split(';');
                        carModel = p[0];
                        carColor = int.Parse(p[1]);
                        carPos = new Vector3(P(p[2]), P(p[3]), P(p[4]));
                        carHeading = P(p[5]);
                        carWrecked = p[6] == "1";
                        carOwned = true;
                    }
                }
            }
            catch (Exception ex) { Log("Load: " + ex.Message); }
        }

        private int Total()
        {
            int t = 0;
            for (int i = 0; i < 6; i++) t += stock[i];
            return t;
        }

        private void Msg(string s)
        {
            Game.DisplayText(s, 3500);
        }

        /// <summary>
        /// Point dist ahead along a heading, with heading 0 facing +Y. Example: heading 90 and dist
        /// 9 moves 9 toward -X.
        /// </summary>
        private static GTA.Vector3 Fwd(GTA.Vector3 p, float headingDeg, float dist)
        {
            double rad = headingDeg * Math.PI / 180.0;
            return new Vector3(p.X - (float)Math.Sin(rad) * dist, p.Y + (float)Math.Cos(rad) * dist, p.Z);
        }

        /// <summary>
        /// Full 3D distance; range checks that must ignore height use Ui.Dist2D instead.
        /// </summary>
        private static float Dist(GTA.Vector3 a, GTA.Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private void Log(string s)
        {
            // An exact repeat of the last message is not logged, so an error thrown every tick
            // writes one line.
            if (s == lastErr) return;
            lastErr = s;
            try { File.AppendAllText(Path.Combine(Game.InstallFolder, "GTA4Overhaul.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine); } catch { }
        }

        // ---------------- ambushes ----------------
        private void SpawnAmbush(GTA.Ped pl, int count, string msg = null)
        {
            // Splits the attackers into vehicles of up to three, so 4 attackers become crews of 3
            // and 1. Each vehicle is placed on a road 140 to 190 m away.
            int now = Environment.TickCount;
            int spawned = 0;
            int left = count;
            while (left > 0)
            {
                int crew = Math.Min(3, left);
                left -= crew;
                Vector3 at = Util.RoadSpot(pl.Position, rng, 140f, 190f);
                Vehicle van = null;
                int first = rng.Next(AmbushModels.Length);
                // Tries each model once, starting at a random index and wrapping around, until one
                // spawns.
                for (int j = 0; j < AmbushModels.Length && van == null; j++)
                {
                    try { van = Util.MakeCar(new Model(AmbushModels[(first + j) % AmbushModels.Length]), at); } catch { }
                    if (!Compat.Ok(van)) van = null;
                }
                VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
                AmbushCar ac = new AmbushCar { Car = van, Expire = now + 150000, NextOrder = now + 5000 };
                for (int m = 0; m < crew; m++)
                {
                    GTA.Ped g = Compat.Spawn(Cfg.GangModels, at, rng);
                    if (g == null) continue;
                    Compat.Arm(g);
                    // Crew members are warped into driver, front passenger and rear seats. Without
                    // a vehicle they attack on foot at once. Each ambusher expires after 150 s.
                    if (van != null) { Util.Warp(g, van, seats[m]); ac.Crew.Add(g); }
                    else { try { g.Task.FightAgainst(pl); } catch { } }
                    ambushers.Add(new Npc { P = g, Expire = now + 150000 });
                    spawned++;
                }
                // The first crew member drives to the player. A vehicle that got no crew is
                // deleted.
                if (van != null && ac.Crew.Count > 0)
                {
                    try { ac.Crew[0].Task.DriveTo(van, pl, 60f, false, false); } catch { }
                    ambushCars.Add(ac);
                }
                else if (van != null) { try { van.Delete(); } catch { } }
            }
            if (spawned > 0) Game.DisplayText(msg ?? "A rival gang is coming for you - watch the road!", 4500);
        }

        private void UpdateAmbushCars(GTA.Ped pl, int now)
        {
            for (int i = ambushCars.Count - 1; i >= 0; i--)
            {
                AmbushCar ac = ambushCars[i];
                bool anyAlive = false;
                foreach (GTA.Ped p in ac.Crew) if (Compat.Ok(p) && !Compat.Dead(p)) anyAlive = true;
                // A group ends when its crew is all dead, its vehicle is gone, or 150 s have
                // passed; the vehicle is then handed back to the game.
                if (!anyAlive || !Compat.Ok(ac.Car) || now > ac.Expire)
                {
                    if (Compat.Ok(ac.Car)) { try { ac.Car.NoLongerNeeded(); } catch { } }
                    ambushCars.RemoveAt(i);
                    continue;
                }
                float d = Dist(ac.Car.Position, pl.Position);
                if (!ac.Unloaded)
                {
                    // Within 32 m the crew get out, and 2.2 s later they all attack. Until then
                    // the driving order is renewed every 5 s with the first living crew member.
                    if (d < 32f)
                    {
                        ac.Unloaded = true;
                        ac.UnloadAt = now;
                        foreach (GTA.Ped p in ac.Crew) if (Compat.Ok(p) && !Compat.Dead(p)) { try { p.Task.LeaveVehicle(ac.Car, false); } catch { } }
                    }
                    else if (now >= ac.NextOrder)
                    {
                        ac.NextOrder = now + 5000;
                        GTA.Ped driver = null;
                        foreach (GTA.Ped p in ac.Crew) if (Compat.Ok(p) && !Compat.Dead(p)) { driver = p; break; }
                        if (driver != null) { try { driver.Task.DriveTo(ac.Car, pl, 60f, false, false); } catch { } }
                    }
                }
                else if (!ac.Fighting && now - ac.UnloadAt > 2200)
                {
                    ac.Fighting = true;
                    foreach (GTA.Ped p in ac.Crew) if (Compat.Ok(p) && !Compat.Dead(p)) Util.Fight(p, pl);
                }
            }
        }

        // ---------------- car events while you are away ----------------
        private void UpdateCarEvents(GTA.Ped pl, int now)
        {
            // Elapsed time is capped at 5 s per tick, so a long pause or the first tick adds at
            // most 5 s of away time.
            int dt = Math.Min(5000, now - lastCarTick);
            lastCarTick = now;
            // Without an intact car on the map, away time resets and any theft state is cancelled.
            if (!carOwned || carWrecked || !Compat.Ok(car))
            {
                awayMs = 0;
                if (carState != 0) { carState = 0; ReleaseThief(); }
                return;
            }
            bool inCar = false;
            try { inCar = pl.isInVehicle() && Equals(car, pl.CurrentVehicle); } catch { }
            // While stolen or seized, the parked position follows the car, and getting back in
            // ends the event. Taking it back from the police raises two stars.
            if (carState != 0)
            {
                carPos = car.Position;
                if (inCar)
                {
                    bool fromPolice = carState >= 2;
                    carState = 0;
                    awayMs = 0;
                    ReleaseThief();
                    Phone.Send("CAR", "You took your car back.");
                    Msg("You got your car back!");
                    if (fromPolice) Bus.RaiseHeat(Player, 2, "You stole a car from the police!");
                }
                else if (carState == 2 && Compat.Ok(car) && stationDest.X != 0f && Dist(car.Position, stationDest) < 35f)
                {
                    carState = 3;
                    convoyEnd = now + 600000;
                    if (Compat.Ok(thief)) { try { thief.Task.LeaveVehicle(car, false); } catch { } }
                    try { if (carBlip != null) Util.NameBlip(carBlip, "Impounded car (police station)"); } catch { }
                    Phone.Send("CAR", "Your car is parked at the police station. Steal it back before it goes to the impound lot (10 min).");
                }
                else if ((carState == 2 || carState == 3) && now > convoyEnd) ImpoundCar();
                else if (carState == 1 && !Compat.Ok(thief)) carState = 0;
                return;
            }
            // Being inside or within 80 m resets the away time.
            if (inCar || Dist(pl.Position, car.Position) < 80f) { awayMs = 0; return; }
            awayMs += dt;
            // Events need 48 minutes away and a non-empty trunk, and are rolled at most every ten
            // minutes. The chance is 30% plus 2% per stored item, capped at 80%: 10 items give
            // 50%.
            if (awayMs < AwayLimitMs || Storage.Total() == 0 || now < nextEventRoll) return;
            nextEventRoll = now + 600000;
            if (rng.NextDouble() > Math.Min(0.8, 0.3 + 0.02 * Storage.Total())) return;
            // The event is a theft 35% of the time, a torching 35%, and a police seizure 30%.
            double roll = rng.NextDouble();
            if (roll < 0.35) StealCar();
            else if (roll < 0.7) TorchCar();
            else PoliceTakeCar();
        }

        private void TryRespray(GTA.Ped pl)
        {
            if (Ui.Owner != null) return;
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            // Needs a valid vehicle within 30 m of a spray station and enough legal money for
            // Cfg.ResprayPrice.
            if (!inVeh) { Msg("Drive up to a Pay 'n' Spray in a car, then press P."); return; }
            Vehicle v = null;
            try { v = pl.CurrentVehicle; } catch { }
            if (!Compat.Ok(v)) return;
            bool atSpray = false;
            foreach (SpotPlace s in MapBlips.Sprays()) if (Dist(v.Position, s.Pos) < 30f) atSpray = true;
            if (!atSpray) { Msg("Drive up to a Pay 'n' Spray to respray."); return; }
            if (!Bus.CanPayLegal(Player, Cfg.ResprayPrice)) { Msg("Pay 'n' Spray wants clean money ($300) - launder first (F10)."); return; }
            Bus.SpendLegal(Player, Cfg.ResprayPrice);
            int col = rng.Next(0, 90);
            // A roll matching the current paint is shifted by 7, so the colour always changes and
            // the paint check in Recognized no longer matches.
            if (col == Compat.PaintOf(v)) col = (col + 7) % 90;
            Compat.Paint(v, col);
            // Respraying the personal car also updates its saved colour.
            if (carOwned && Compat.Ok(car) && Equals(v, car)) { carColor = col; Save(); }
            Msg("Resprayed - the police no longer recognise this car.");
        }

        private void ReleaseThief()
        {
            Bus.RemoveSpecial(thief);
            if (Compat.Ok(thief)) { try { thief.NoLongerNeeded(); } catch { } }
            thief = null;
        }

        /// <summary>
        /// A gang member drives the car around, and the car blip turns red.
        /// </summary>
        private void StealCar()
        {
            GTA.Ped t = Compat.Spawn(Cfg.GangModels, car.Position, rng);
            if (t == null) return;
            Util.Warp(t, car, VehicleSeat.Driver);
            try { t.Task.CruiseWithVehicle(car, 40f, true); } catch { }
            Bus.AddSpecial(t);
            thief = t;
            carState = 1;
            AttachCarBlip();
            try
            {
                if (carBlip != null)
                {
                    carBlip.Color = BlipColor.Red;
                    Util.NameBlip(carBlip, "Stolen car");
                }
            }
            catch { }
            Phone.Send("CAR", "Your car was stolen with the trunk full! It is cruising around - track the red blip and take it back.");
        }

        /// <summary>
        /// Blows the car up, marks it wrecked, and empties the trunk storage.
        /// </summary>
        private void TorchCar()
        {
            try { car.Explode(); } catch { }
            carWrecked = true;
            Util.DropBlip(ref carBlip);
            Storage.Clear();
            Save();
            Phone.Send("CAR", "Rival gangs torched your car. Everything in the trunk is gone. Recover the car at a dealership.");
        }

        private void PoliceTakeCar()
        {
            string[] models = { "M_Y_COP", "M_M_FATCOP_01" };
            GTA.Ped cop = Compat.Spawn(models, car.Position, rng);
            // If no cop can be spawned, the seizure becomes a theft instead.
            if (cop == null) { StealCar(); return; }
            Util.Warp(cop, car, VehicleSeat.Driver);
            SpotPlace station = Spots.NearestStation(car.Position, 8000f);
            // Drives toward a street point near the nearest station within 8000 m. With no station
            // found, it drives to a random street point up to 1500 m away on each axis, and the
            // six-minute deadline decides the outcome.
            stationDest = station == null ? new Vector3() : World.GetNextPositionOnStreet(station.Pos);
            Vector3 dest = station != null ? stationDest : World.GetNextPositionOnStreet(new Vector3(car.Position.X + (float)(rng.NextDouble() - 0.5) * 3000f, car.Position.Y + (float)(rng.NextDouble() - 0.5) * 3000f, car.Position.Z));
            try { cop.Task.DriveTo(car, dest, 45f, true, false); } catch { }
            Bus.AddSpecial(cop);
            thief = cop;
            carState = 2;
            convoyEnd = Environment.TickCount + 360000;
            AttachCarBlip();
            try
            {
                if (carBlip != null)
                {
                    carBlip.Color = BlipColor.Red;
                    Util.NameBlip(carBlip, "Impounded car (police)");
                }
            }
            catch { }
            Phone.Send("CAR", "Police found drugs/weapons in your car and are driving it to the station. Intercept it within 6 minutes!");
        }

        private void ImpoundCar()
        {
            // The car is deleted and marked wrecked, so it must be recovered at a dealership, and
            // the trunk is emptied.
            ReleaseThief();
            try { car.Delete(); } catch { }
            car = null;
            carWrecked = true;
            carState = 0;
            Util.DropBlip(ref carBlip);
            Storage.Clear();
            Save();
            Phone.Send("CAR", "Your car is in the police impound. The trunk was confiscated. Pay the fee at a dealership to recover it.");
        }

        // ---------------- dealer hold-ups ----------------
        private float AngerMul()
        {
            // Dealer buy prices are 20% higher while the hold-up anger lasts.
            return Environment.TickCount < dealerAngerUntil ? 1.2f : 1f;
        }

        private void ReleaseRob()
        {
            // A dealer who had raised his hands is set standing again before the hold-up state is
            // cleared.
            if (robDealer != null && robHands && Compat.Ok(robDealer.P)) Compat.Stand(robDealer.P);
            robDealer = null;
            robKey = long.MinValue;
            robHands = false;
        }

        private void UpdateDealerRobbery(GTA.Ped pl, int now)
        {
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            // The hold-up stops as soon as the player is in a vehicle, a menu owns input, or the
            // player is unarmed or not aiming.
            if (Ui.Owner != null || inVeh || !Compat.Armed(pl) || !Compat.AimingNow(Player, pl)) { ReleaseRob(); return; }
            if (robDealer == null)
            {
                // A hold-up starts on the first unrobbed living dealer within 8 m who is being
                // aimed at.
                foreach (KeyValuePair<long, Npc> kv in dealerAt)
                {
                    if (robbedKeys.Contains(kv.Key) || !Compat.Ok(kv.Value.P) || Compat.Dead(kv.Value.P)) continue;
                    if (Dist(kv.Value.P.Position, pl.Position) < 8f && Compat.AimedAt(Player, kv.Value.P))
                    {
                        robDealer = kv.Value;
                        robKey = kv.Key;
                        robStart = now;
                        robHands = false;
                        return;
                    }
                }
                return;
            }
            if (!Compat.Ok(robDealer.P) || Compat.Dead(robDealer.P) || Dist(robDealer.P.Position, pl.Position) > 8f) { ReleaseRob(); return; }
            int held = now - robStart;
            // After 1.5 s of aiming the dealer raises his hands. A witness with a call of at least
            // 10 s may appear, and a cop in sight within 18 m gives one star.
            if (!robHands && held > 1500)
            {
                robHands = true;
                try { robDealer.P.Task.HandsUp(12000); } catch { }
                Game.DisplayText("The dealer has his hands up. Keep the weapon on him.", 3000);
                AddWitnesses(pl, "Dealer hold-up", 1, 30f, 0.9f, 10000);
                if (CopWithSight(pl, 18f) != null) { RaiseWanted(1, "A cop saw the hold-up!"); MarkSuspect(pl, 1, masked); }
            }
            // After 4.5 s in total the hold-up pays out.
            if (robHands && held > 4500) CompleteDealerRobbery(pl, now);
        }

        /// <summary>
        /// Pays out and punishes: the dealer's key is marked robbed, loses loyalty and the
        /// bought-from cut, and is blocked for fifteen minutes. All dealer prices rise for ten
        /// minutes. Cash of $300 to $1799 and 3 to 10 units of a random drug drop as loot, and 3 or
        /// 4 hustlers ambush the player.
        /// </summary>
        private void CompleteDealerRobbery(GTA.Ped pl, int now)
        {
            Npc dealer = robDealer;
            long key = robKey;
            int cash = rng.Next(300, 1800);
            int drug = rng.Next(6);
            int amount = rng.Next(3, 11);
            Vector3 at = dealer.P.Position;
            if (robbedKeys.Count > 300) robbedKeys.Clear();
            robbedKeys.Add(key);
            dealerDeals.Remove(key);
            boughtFrom.Remove(key);
            dealerDeadUntil[key] = now + 900000;
            dealerAngerUntil = now + 600000;
            if (Compat.Ok(dealer.P)) Util.Flee(dealer.P, pl);
            DropLootAt(at, cash, drug, amount, "the dealer's duffel bag", 1, -1, 0);
            Game.DisplayText("The dealer dropped his duffel bag and ran. Pick it up - his hustlers are coming and word will spread!", 5500);
            SpawnAmbush(pl, rng.Next(3, 5), "The dealer's hustlers are coming for you!");
            Save();
            ReleaseRob();
        }

        // ---------------- garage ----------------
        private string GaragePath
        {
            get { return Path.Combine(Game.InstallFolder, "GTA4Garage.txt"); }
        }

        private void SaveGarage()
        {
            try
            {
                List<string> lines = new List<string>();
                // Only filled slots are written, as "slot;model;colour".
                for (int i = 0; i < 3; i++) if (garage[i] != null) lines.Add(i + ";" + garage[i].Model + ";" + garage[i].Color);
                File.WriteAllLines(GaragePath, lines.ToArray());
            }
            catch { }
        }

        private List<KeyValuePair<int, string>> GarageRows()
        {
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            for (int i = 0; i < 3; i++)
            {
                if (garage[i] == null)
                {
                    // Store rows (ids 130 to 132) appear only for empty slots while an intact car
                    // is owned. Take-out rows (140 to 142) appear for filled slots and swap the
                    // current car in.
                    if (carOwned && !carWrecked) list.Add(new KeyValuePair<int, string>(130 + i, "Garage " + (i + 1) + " (empty): store my " + carModel + " here"));
                }
                else list.Add(new KeyValuePair<int, string>(140 + i, "Garage " + (i + 1) + ": " + garage[i].Model + " - take it out" + (carOwned ? " (my " + carModel + " goes in)" : "")));
            }
            return list;
        }

        private void GarageAct(int id)
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            if (id >= 130 && id < 133)
            {
                int slot = id - 130;
                // Storing deletes the car in the world and clears ownership; only the model and
                // colour are kept in the slot.
                if (!carOwned || carWrecked || garage[slot] != null) { Msg("Nothing to store."); return; }
                garage[slot] = new GarageSlot { Model = carModel, Color = carColor };
                if (Compat.Ok(car)) { try { car.Delete(); } catch { } }
                try { if (!Equals(carBlip, null)) carBlip.Delete(); } catch { }
                carBlip = null; car = null; carOwned = false;
                Save(); SaveGarage();
                Msg("Your " + garage[slot].Model + " is safe in garage " + (slot + 1) + ".");
            }
            else if (id >= 140 && id < 143)
            {
                int slot = id - 140;
                if (garage[slot] == null) return;
                GarageSlot stored = garage[slot];
                // The current car goes into the slot being emptied. A wrecked owned car blocks the
                // swap, because it cannot be stored.
                GarageSlot current = carOwned && !carWrecked ? new GarageSlot { Model = carModel, Color = carColor } : null;
                if (carOwned && carWrecked) { Msg("Your wrecked vehicle must be recovered at a dealership first."); return; }
                if (Compat.Ok(car)) { try { car.Delete(); } catch { } }
                garage[slot] = current;
                carModel = stored.Model;
                carColor = stored.Color;
                carPos = Fwd(pl.Position, pl.Heading, 6f);
                carHeading = pl.Heading;
                carWrecked = false;
                carOwned = true;
                // If the stored model fails to spawn, the slot is restored and the previous car is
                // respawned when there was one, so nothing is lost.
                if (!SpawnCar())
                {
                    garage[slot] = stored;
                    carOwned = false;
                    if (current != null)
                    {
                        carModel = current.Model;
                        carColor = current.Color;
                        carOwned = true;
                        if (!SpawnCar()) carOwned = false;
                    }
                    Msg("That vehicle could not be taken out. Try again.");
                    Save(); SaveGarage();
                    return;
                }
                Save(); SaveGarage();
                Msg("Your " + stored.Model + " is out of garage " + (slot + 1) + ", right in front of you.");
            }
        }

        // a free moped once at the start
        private void UpdateGift(GTA.Ped pl, int now)
        {
            if (mopedGifted) return;
            // Owning any car counts as having received the gift.
            if (carOwned) { mopedGifted = true; Save(); return; }
            // Waits 25 s after start, then tries every 5 s while the player is on foot and
            // Ui.Owner is free.
            if (now - scriptStart < 25000 || now < nextGiftTry) return;
            nextGiftTry = now + 5000;
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            if (inVeh || Ui.Owner != null) return;
            carModel = "faggio";
            carColor = rng.Next(0, 90);
            carHeading = pl.Heading;
            carPos = Fwd(pl.Position, pl.Heading, 3.5f);
            carWrecked = false;
            carOwned = true;
            // The moped spawns 3.5 m ahead. A failed spawn leaves the gift for the next try.
            if (!SpawnCar()) { carOwned = false; return; }
            mopedGifted = true;
            Save();
            Phone.Send("GIFT", "A FRIEND LEFT A MOPED FOR YOU RIGHT NEXT TO YOU - IT IS YOURS (CYAN BLIP). THE BOX ON THE BACK IS YOUR STORAGE (Y).");
            Msg("You got a moped (cyan blip). It is your personal vehicle.");
        }

        // ---------------- intel / informants ----------------
        private static bool IsInformantKey(long key)
        {
            // A fixed hash of the dealer key marks about 12% of keys (value % 100 below 12) as
            // informants, so the same place is always an informant.
            return (int)(((key ^ key >> 13) & 2147483647L) % 100L) < 12;
        }

        private void BuyIntel()
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            int now = Environment.TickCount;
            // Informant dealers show for ten minutes, cop blips for one minute, and moles for
            // three.
            intelUntil = now + 600000;
            intelCopsUntil = now + 60000;
            foreach (GTA.Blip b in intelCops) { try { b.Delete(); } catch { } }
            intelCops.Clear();
            int cops = 0;
            // Every living cop within 300 m gets a red blip; old intel blips are removed first.
            GTA.Ped[] peds = World.GetPeds(pl.Position, 300f);
            if (peds != null) foreach (GTA.Ped p in peds)
            {
                if (!Compat.Ok(p) || Compat.Dead(p) || !Compat.IsCop(p)) continue;
                try
                {
                    GTA.Blip b = p.AttachBlip();
                    b.Color = BlipColor.Red;
                    Util.NameBlip(b, "Cop (intel)");
                    intelCops.Add(b);
                    cops++;
                }
                catch { }
            }
            Moles.RevealUntil = now + 180000;
            int moles = 0;
            foreach (Moles.Mole m in Moles.All) if (Compat.Ok(m.P) && Dist(m.P.Position, pl.Position) < 400f) moles++;
            int informants = 0;
            foreach (KeyValuePair<long, Npc> kv in dealerAt) if (IsInformantKey(kv.Key)) informants++;
            Game.DisplayText("Intel: " + cops + " cop(s) within 300 m are marked for a minute; " + moles + " informant(s)/undercover agent(s) nearby are marked for 3 minutes (killing one = less heat but 3 stars, no pay). " + (informants > 0 ? informants + " informant dealer(s) nearby show in red." : "No informants among the dealers you can see."), 6000);
        }

        private void UpdateIntel(GTA.Ped pl, int now)
        {
            // Cop blips are removed once their minute is up, apart from the dealer colouring.
            if (intelCops.Count > 0 && now >= intelCopsUntil)
            {
                foreach (GTA.Blip b in intelCops) { try { b.Delete(); } catch { } }
                intelCops.Clear();
            }
            bool active = now < intelUntil;
            // Runs while intel is active, plus one more time after it ends, to turn informants
            // back to green.
            if (!active && !intelShown) return;
            foreach (KeyValuePair<long, Npc> kv in dealerAt)
            {
                Npc n = kv.Value;
                if (n == null || n.B == null) continue;
                try
                {
                    // While active, only informant dealers are recoloured, including ones spawned
                    // after the purchase.
                    if (active && IsInformantKey(kv.Key)) { n.B.Color = BlipColor.Red; Util.NameBlip(n.B, "INFORMANT"); }
                    else if (!active) { n.B.Color = BlipColor.Green; Util.NameBlip(n.B, "Dealer"); }
                }
                catch { }
            }
            intelShown = active;
        }

        private void InformantTip(GTA.Ped pl, int now)
        {
            // A deal with an informant dealer sends an informant tip at most every 90 s, with a
            // description unless masked.
            if (menuDealerKey == long.MinValue || !IsInformantKey(menuDealerKey) || !Cool("informant", 90000, now)) return;
            Game.DisplayText("That dealer was a police informant!", 4000);
            ReportScene("Informant tip", 2, pl.Position, masked ? null : MakeSuspect(pl, 2), now);
        }

        // ---------------- loot on the ground ----------------
        private void DropLootAt(GTA.Vector3 pos, int cash, int drug, int qty, string label, int kind = 0, int gun = -1, int ammo = 0)
        {
            // A pile lasts four minutes. kind 1 is a duffel bag that also gives a bag when picked
            // up; other kinds only choose the prop, with guns picking a prop by gun index.
            LootPile lp = new LootPile { Pos = pos, Cash = cash, Drug = drug, Qty = qty, Label = label, Gun = gun, Ammo = ammo, IsBag = kind == 1, Until = Environment.TickCount + 240000 };
            Vector3 ground = new Vector3(pos.X, pos.Y, Util.GroundZ(pos, pos.Z - 0.9f) + 0.35f);
            string[] props;
            switch (kind)
            {
                case 1: props = Props.Duffel; break;
                case 2: props = Props.Case; break;
                case 3: props = Props.Package; break;
                case 4: props = Props.Cash; break;
                default: props = gun >= 0 && gun < Props.Gun.Length ? Props.Gun[gun] : null; break;
            }
            if (props != null) lp.Obj = Props.Spawn(props, ground);
            // The prop may move for 2.5 s before UpdateLoot freezes it.
            lp.FreezeAt = Environment.TickCount + 2500;
            try
            {
                lp.B = Blip.AddBlip(pos);
                if (lp.B != null)
                {
                    lp.B.Color = BlipColor.White;
                    lp.B.Scale = 0.8f;
                    Util.NameBlip(lp.B, "Loot: " + label);
                }
            }
            catch { }
            piles.Add(lp);
            // At most eight piles; the oldest loses its blip and prop first.
            if (piles.Count > 8)
            {
                Util.DropBlip(ref piles[0].B);
                Props.Drop(ref piles[0].Obj);
                piles.RemoveAt(0);
            }
            Game.DisplayText(label + (lp.IsBag ? " - a duffel bag" : "") + " dropped. Walk up to it to pick it up.", 4000);
        }

        private void UpdateLoot(GTA.Ped pl, int now)
        {
            bool onFoot = true;
            try { onFoot = !pl.isInVehicle(); } catch { }
            for (int i = piles.Count - 1; i >= 0; i--)
            {
                LootPile lp = piles[i];
                // Piles vanish on expiry, or when the player is dead.
                if (now > lp.Until || Compat.Dead(pl))
                {
                    Util.DropBlip(ref lp.B);
                    Props.Drop(ref lp.Obj);
                    piles.RemoveAt(i);
                    continue;
                }
                Vector3 at = lp.Pos;
                if (lp.Obj != null)
                {
                    try
                    {
                        if (!lp.Obj.Exists()) lp.Obj = null;
                        else
                        {
                            at = lp.Obj.Position;
                            // Once settled, the prop is frozen, and the pile position and blip
                            // move to where it came to rest.
                            if (now >= lp.FreezeAt && lp.FreezeAt != 0)
                            {
                                // settled: freeze it and move the blip onto it
                                lp.Obj.FreezePosition = true;
                                lp.FreezeAt = 0;
                                lp.Pos = at;
                                try
                                {
                                    if (lp.B != null) lp.B.Delete();
                                    lp.B = Blip.AddBlip(at);
                                    if (lp.B != null)
                                    {
                                        lp.B.Color = BlipColor.White;
                                        lp.B.Scale = 0.8f;
                                        Util.NameBlip(lp.B, "Loot: " + lp.Label);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
                // After a partial pickup, the player must step more than 3.5 m away before the
                // leftover can be picked up again.
                if (lp.Wait)
                {
                    if (!onFoot || Dist(pl.Position, at) > 3.5f) lp.Wait = false;
                    continue;
                }
                // Pickup needs the player on foot within 1.8 m. Near grows by 250 per tick and
                // resets on leaving, so at the 250 ms Interval it takes four ticks (1000). The
                // pick-up animation plays on the first tick.
                if (!onFoot || Dist(pl.Position, at) > 1.8f) { lp.Near = 0; continue; }
                lp.Near += 250;
                if (lp.Near == 250) Anim.PickUp(pl);
                if (lp.Near < 1000) continue;

                string got = "";
                bool leftover = false;
                // A bag pile gives a bag only to a player without one, before the drugs are put
                // in.
                if (lp.IsBag && !hasBag)
                {
                    hasBag = true;
                    Save();
                    Gear.Apply("bag", pl, true);
                    if (!Gear.Configured("bag")) pendingGear = "bag";
                    got += "You took the duffel bag and put it on. ";
                }
                if (lp.Cash > 0)
                {
                    Bus.Earn(Player, lp.Cash, 3);
                    got = got + "$" + lp.Cash + " ";
                }
                if (lp.Qty > 0)
                {
                    // Drugs go in through Bus.PutInBag; whatever does not fit stays in the pile.
                    int put = Bus.PutInBag(lp.Drug, lp.Qty);
                    lp.Qty -= put;
                    leftover = lp.Qty > 0;
                    got += put > 0 ? put + " " + Cfg.DrugName[lp.Drug] + " in your bag" + (leftover ? " (" + lp.Qty + " left on the ground)" : "") : "drugs (no bag with room - left on the ground)";
                }
                if (lp.Gun >= 0)
                {
                    try { Loadout.Give(pl, lp.Gun, Math.Max(1, lp.Ammo)); } catch { }
                    got = got + Loadout.Name[lp.Gun] + " (+" + lp.Ammo + " ammo)";
                }
                Game.DisplayText("Picked up " + lp.Label + ": " + got.Trim(), 5000);
                // Leftover drugs keep the pile without its cash, gun or bag, and it lasts at least
                // two more minutes.
                if (leftover)
                {
                    lp.Cash = 0;
                    lp.Gun = -1;
                    lp.IsBag = false;
                    lp.Near = 0;
                    lp.Wait = true;
                    lp.Until = Math.Max(lp.Until, Environment.TickCount + 120000);
                }
                else
                {
                    Util.DropBlip(ref lp.B);
                    Props.Drop(ref lp.Obj);
                    piles.RemoveAt(i);
                }
            }
        }

        // ---------------- outfit hooks ----------------
        private void EquipBagFromOutfit()
        {
            // A bag worn from the outfit counts as a new empty bag.
            if (hasBag) return;
            hasBag = true;
            Array.Clear(stock, 0, stock.Length);
            Save();
            Gear.MarkWorn("bag", true);
            Game.DisplayText("You wear a duffel bag: the dealers know you carry one.", 3500);
        }

        private void SetMaskedFromOutfit(bool on)
        {
            // Only a real change updates the flags and shows a message.
            if (masked == on) return;
            masked = on;
            Bus.Masked = on;
            Gear.MarkWorn("mask", on);
            Game.DisplayText(on ? "Mask ON - witnesses can't identify you." : "Mask OFF", 2500);
        }

        // ---------------- spare bags at safehouses ----------------
        private static bool SameSpot(GTA.Vector3 a, GTA.Vector3 b)
        {
            // Spots within 25 m in 2D count as the same spot.
            return Ui.Dist2D(a, b) < 25f;
        }

        private void AddSpare(GTA.Vector3 p, string source)
        {
            // A zero position is treated as unknown and skipped.
            if (p.X == 0f && p.Y == 0f) return;
            // Checked against both the moved and the raw position, because Pos is moved onto
            // pavement.
            foreach (SpareBag s in spares) if (SameSpot(s.Pos, p) || SameSpot(s.Raw, p)) return;
            // Game and own-safehouse spots within 1 to 40 m of a safehouse book entry are skipped,
            // so the book entry's own bag is used. An entry within 1 m is the entry itself and
            // passes.
            if (source != "marked" && source != "learned / marked")
                foreach (Vector3 h in SafehouseBook.All()) if (Ui.Dist2D(h, p) < 40f && Ui.Dist2D(h, p) > 1f) return;
            SpareBag bag = new SpareBag { Pos = Compat.Pavement(p), Raw = p, Source = source };
            try
            {
                bag.B = Blip.AddBlip(bag.Pos);
                bag.B.Color = BlipColor.White;
                bag.B.Scale = 0.8f;
                Util.NameBlip(bag.B, "Spare duffel bag");
            }
            catch { }
            spares.Add(bag);
            Util.Trace("spare bag spot (" + source + ") at " + (int)p.X + "," + (int)p.Y);
        }

        private void ScanSpareSpots()
        {
            // Adds spots from three sources, counting only new ones. Each source has its own try,
            // so one failing does not block the others.
            int fromGame = 0, fromBase = 0, fromLearned = 0;
            try
            {
                foreach (SpotPlace s in MapBlips.Safehouses())
                {
                    int before = spares.Count;
                    AddSpare(s.Pos, "game safehouse");
                    if (spares.Count > before) fromGame++;
                }
            }
            catch { }
            try
            {
                if (Bus.SafehousePositions != null)
                    foreach (Vector3 v in Bus.SafehousePositions())
                    {
                        int before = spares.Count;
                        AddSpare(v, "your safehouse (K)");
                        if (spares.Count > before) fromBase++;
                    }
            }
            catch { }
            try
            {
                foreach (Vector3 v in SafehouseBook.All())
                {
                    int before = spares.Count;
                    AddSpare(v, "learned / marked");
                    if (spares.Count > before) fromLearned++;
                }
            }
            catch { }
            spareBlips += fromGame;
            spareBase += fromBase;
            spareLearned += fromLearned;
        }

        // the place you start the game at is remembered as a safehouse
        private void LearnStartSpot(GTA.Ped pl, int now)
        {
            // Waits 12 s after start. If the player is not on foot and alive within 90 s, learning
            // is given up.
            if (startLearned || now - scriptStart < 12000) return;
            bool onFoot = true;
            try { onFoot = !pl.isInVehicle(); } catch { }
            if (!onFoot || Compat.Dead(pl) || Director.Paused)
            {
                if (now - scriptStart > 90000) startLearned = true;
                return;
            }
            startLearned = true;
            if (SafehouseBook.Add(pl.Position, true))
            {
                Util.Trace("spare: learned the start spot as a safehouse");
                Game.DisplayText("Safehouse learned: a spare duffel bag will wait here at every start.", 4500);
            }
        }

        private void MarkSafehouseHere()
        {
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            // A place already in the book is refused. Otherwise unused non-marked spare spots
            // within 40 m are removed, and the marked spot replaces them.
            if (!SafehouseBook.Add(pl.Position, true)) { Msg("This place is already marked."); return; }
            for (int i = spares.Count - 1; i >= 0; i--)
            {
                if (!spares[i].Taken && spares[i].Source != "marked" && Ui.Dist2D(spares[i].Pos, pl.Position) < 40f)
                {
                    Util.DropBlip(ref spares[i].B);
                    Props.Drop(ref spares[i].Prop);
                    spares.RemoveAt(i);
                }
            }
            AddSpare(pl.Position, "marked");
            Msg("Marked as a safehouse: a spare duffel bag waits here (white blip) at every game start. Mark it from INSIDE the apartment if you want the bag inside.");
        }

        private string SpareInfoText()
        {
            GTA.Ped pl = Player.Character;
            float nearest = 1e9f;
            int inWorld = 0, spots = 0;
            foreach (SpareBag s in spares)
            {
                if (s.Taken) continue;
                spots++;
                // Bags in the world are those with a spawned prop; the nearest distance counts
                // every untaken spot.
                if (s.Prop != null) inWorld++;
                if (Compat.Ok(pl)) nearest = Math.Min(nearest, Ui.Dist2D(pl.Position, s.Pos));
            }
            return "Spare bags: " + spots + " spot(s) (game " + spareBlips + ", K " + spareBase + ", learned " + spareLearned + "), bags in the world " + inWorld
                + (spots > 0 && nearest < 1e8f ? ", nearest " + (int)nearest + " m" : "");
        }

        private void UpdateSpareBags(GTA.Ped pl, int now)
        {
            // Runs every 500 ms. Spare bags start 15 s after load, and spots are rescanned every
            // 30 s.
            if (now < nextSpareTick) return;
            nextSpareTick = now + 500;
            LearnStartSpot(pl, now);
            if (now - scriptStart < 15000) return;
            if (now >= nextSpareScan) { nextSpareScan = now + 30000; ScanSpareSpots(); }
            bool onFoot = true;
            try { onFoot = !pl.isInVehicle(); } catch { }
            foreach (SpareBag s in spares)
            {
                if (s.Taken) continue;
                float d = Ui.Dist2D(pl.Position, s.Pos);
                // A prop is spawned within 70 m, at most every 3 s, and removed beyond 160 m.
                if (s.Prop == null && d < 70f && now >= s.NextTry)
                {
                    s.NextTry = now + 3000;
                    float z = Util.GroundZ(s.Pos, pl.Position.Z);
                    s.Prop = Props.Spawn(Props.Duffel, new Vector3(s.Pos.X, s.Pos.Y, z + 0.25f));
                    s.PlacedAt = now;
                    s.Frozen = false;
                    if (s.Prop != null && !spareAnnounced && !hasBag)
                    {
                        spareAnnounced = true;
                        Game.DisplayText("A spare duffel bag lies at your safehouse.", 4000);
                    }
                }
                else if (s.Prop != null && d > 160f)
                {
                    Props.Drop(ref s.Prop);
                    continue;
                }
                // After 2.5 s, a prop more than 1.2 m above the ground is removed so it can be
                // spawned again; otherwise it is frozen.
                if (s.Prop != null && !s.Frozen && now - s.PlacedAt > 2500)
                {
                    s.Frozen = true;
                    try
                    {
                        Vector3 at = s.Prop.Position;
                        float ground = Util.GroundZ(at, at.Z - 1f);
                        if (at.Z - ground > 1.2f) Props.Drop(ref s.Prop);   // stuck in the air: try again later
                        else s.Prop.FreezePosition = true;
                    }
                    catch { }
                }
                // Walking within 1.9 m on foot without a bag takes the spare: the spot is used up,
                // and the bag is given empty.
                if (s.Prop != null && onFoot && d < 1.9f && !hasBag && Ui.Owner == null)
                {
                    s.Taken = true;
                    Util.DropBlip(ref s.B);
                    Props.Drop(ref s.Prop);
                    Anim.PickUp(pl);
                    hasBag = true;
                    Array.Clear(stock, 0, stock.Length);
                    Save();
                    Gear.Apply("bag", pl, true);
                    if (!Gear.Configured("bag")) pendingGear = "bag";
                    Game.DisplayText("You took the spare duffel bag from the safehouse and put it on (empty).", 4500);
                }
            }
        }

        // ---------------- kills and bodies ----------------
        private void OnPlayerKill(GTA.Ped pl, GTA.Ped victim, int now)
        {
            // Cop kills count toward the sting shootout and cost reputation.
            if (Compat.IsCop(victim))
            {
                StingCopKill();
                Rep.StyleAddCapped("copkill", -1.5f, 15f, 1800000);
            }
            if (!Compat.IsCop(victim))
            {
                vigHandled = false;
                VigilanteKill(pl, victim);
                // A kill credited to vigilante work leaves no body and no murder report.
                if (vigHandled) return;
            }
            float d = Dist(pl.Position, victim.Position);
            // Kills from SceneRadius or farther count as sniped, and are later reported as a wide
            // fuzzy area.
            bool sniped = d >= SceneRadius;
            Raids.AddHeat(victim.Position, 3f);
            bodies.Add(new Body { P = victim, Pos = victim.Position, ShooterPos = pl.Position, At = now, Sniped = sniped });
            if (bodies.Count > 12) bodies.RemoveAt(0);
            // Several kills within 2.5 s raise only one crime.
            if (Cool("murder", 2500, now)) Crime(pl, sniped ? "Sniper shot" : "Murder", 2, sniped ? 35f : 45f, 1f);
        }

        private void UpdateBodies(GTA.Ped pl, int now)
        {
            for (int i = bodies.Count - 1; i >= 0; i--)
            {
                Body b = bodies[i];
                // Bodies drop off once reported, after ten minutes, or when the ped is gone. Each
                // waits 3 s before anyone can find it.
                if (b.Reported || now - b.At > 600000 || !Compat.Ok(b.P)) { bodies.RemoveAt(i); continue; }
                if (now - b.At < 3000) continue;
                bool copFound = false, civFound = false;
                GTA.Ped[] peds = World.GetPeds(b.Pos, 16f);
                if (peds != null) foreach (GTA.Ped p in peds)
                {
                    if (!Compat.Ok(p) || Compat.Dead(p) || Equals(p, pl) || Equals(p, b.P)) continue;
                    if (Compat.IsCop(p)) copFound = true;
                    else if (!IsOurs(p) && Dist(p.Position, b.Pos) < 8f) civFound = true;
                }
                // A cop within 16 m reports at once, because FoundAt is set 4 s in the past. A
                // civilian within 8 m needs the full 4 s.
                if (copFound && b.FoundAt == 0) b.FoundAt = now - 4000;
                else if (civFound && b.FoundAt == 0) b.FoundAt = now;
                if (b.FoundAt == 0 || now - b.FoundAt < 4000) continue;
                b.Reported = true;
                if (b.Sniped) FuzzyReport(b, now);
                else ReportScene("Body found", 2, b.Pos, null, now);
            }
        }

        // a long-range kill is reported as a wide search area around the body
        private void FuzzyReport(Body b, int now)
        {
            float range = Dist(b.ShooterPos, b.Pos);
            // Example: a shot from 100 m gives a radius of 150 + 80 = 230 m, capped at 320. The
            // centre is shifted 40 m in a random direction from the body.
            float radius = Math.Min(320f, 150f + 0.8f * range);
            double ang = rng.NextDouble() * Math.PI * 2;
            Vector3 center = new Vector3(b.Pos.X + (float)Math.Cos(ang) * 40f, b.Pos.Y + (float)Math.Sin(ang) * 40f, b.Pos.Z);
            ReportScene("Shots fired - body found", 2, center, null, now, radius);
        }

        // shooting inside a wide search area narrows it down on you
        private void NarrowScenes(GTA.Ped pl, int now)
        {
            // Runs at most every 6 s while shooting. Each wide active scene that contains the
            // player moves its centre halfway toward the player and shrinks by 25%, but never
            // below SceneRadius. Example: 230 becomes 172, 129, 97, 73, and then stays at 70.
            if (!Cool("narrow", 6000, now)) return;
            foreach (Scene sc in scenes)
            {
                if (now - sc.At > SceneMs || sc.Radius <= SceneRadius) continue;
                if (Dist(pl.Position, sc.Pos) > sc.Radius) continue;
                sc.Pos = new Vector3((sc.Pos.X + pl.Position.X) * 0.5f, (sc.Pos.Y + pl.Position.Y) * 0.5f, pl.Position.Z);
                sc.Radius = Math.Max(SceneRadius, sc.Radius * 0.75f);
                Util.DropBlip(ref sc.B);
                try
                {
                    sc.B = Blip.AddBlip(sc.Pos);
                    if (sc.B != null)
                    {
                        sc.B.Color = BlipColor.Orange;
                        Util.NameBlip(sc.B, "Police scanner");
                    }
                }
                catch { }
                Game.DisplayText("The police are closing in on where the shots came from.", 3000);
            }
        }

        private float SightScale(GTA.Ped pl)
        {
            float scale = 1f;
            // With no stars, sight is 15% longer inside a search area and 40% shorter elsewhere.
            // Between 22:00 and 05:00 it is 30% shorter. Standing 8 m or more above the nearby
            // pavement cuts it by another 25%.
            if (Player.WantedLevel == 0) scale *= InSearchArea(pl, Environment.TickCount) ? 1.15f : 0.6f;
            try
            {
                int hour = World.CurrentDayTime.Hours;
                if (hour >= 22 || hour < 5) scale *= 0.7f;
                Vector3 street = Compat.Pavement(pl.Position);
                if (Ui.Dist2D(street, pl.Position) < 40f && pl.Position.Z - street.Z >= 8f) scale *= 0.75f;
            }
            catch { }
            return scale;
        }

        private void CallOff(int stars, string why)
        {
            // Clears the stars, which UpdatePolice handles like any other end of a chase, then may
            // arm a sting for a window sized by StingRules.
            try { Player.WantedLevel = 0; } catch { }
            stingUntil = Environment.TickCount + StingRules.WindowMinutes(stars) * 60000;
            stingArmed = rng.NextDouble() < StingRules.Chance(stars, Rep.StingAdd());
            copKillsThisChase = 0;
            recklessSeconds = 0;
            Phone.Send("POLICE", "THE POLICE CALLED OFF THE PURSUIT. " + why.ToUpper());
            Util.Trace("sting: pursuit called off at " + stars + " stars, sting " + (stingArmed ? "armed" : "not this time"));
        }

        private string VigilanteInfo()
        {
            return "Vigilante: police vehicle " + (vigPolice ? "yes" : "no") + ", criminals with a blip " + crooks.Count + ", " + (vigActive ? "ACTIVE" : "not active") + ", kills " + vigKills + ", arrests " + vigArrests;
        }

        /// <summary>
        /// Tried in turn from a random start until one spawns.
        /// </summary>
        private static readonly string[] AmbushModels = { "sentinel", "feroci", "premier", "oracle", "admiral", "schafter" };

        /// <summary>
        /// A dealership spot, its spawned ped and its optional blip.
        /// </summary>
        private sealed class ShopLive
        {
            public SpotPlace Spot;
            public GTA.Ped Ped;
            public GTA.Blip Blip;
        }

        /// <summary>
        /// Since is when this cop first had sight, and Last is the latest refresh; stale memos are
        /// purged after 1.5 s.
        /// </summary>
        private sealed class SightMemo
        {
            public GTA.Ped Cop;
            public int Since;
            public int Last;
        }

        /// <summary>
        /// Unloaded is set once the crew is told to get out, and Fighting once they attack 2.2 s
        /// later.
        /// </summary>
        private sealed class AmbushCar
        {
            public GTA.Vehicle Car;
            public bool Unloaded;
            public bool Fighting;
            public int NextOrder;
            public int UnloadAt;
            public int Expire;
            public readonly List<GTA.Ped> Crew = new List<GTA.Ped>();
        }

        private sealed class GarageSlot
        {
            public string Model;
            public int Color;
        }

        private sealed class LootPile
        {
            public GTA.Vector3 Pos;
            public int Cash;
            public int Drug;
            public int Qty;
            public int Until;
            /// <summary>
            /// Milliseconds spent standing at the pile, in steps of 250 per tick.
            /// </summary>
            public int Near;
            public int Gun;
            public int Ammo;
            /// <summary>
            /// Time to freeze the settled prop; zero means it has already been frozen.
            /// </summary>
            public int FreezeAt;
            public bool IsBag;
            /// <summary>
            /// Set after a partial pickup, until the player steps away.
            /// </summary>
            public bool Wait;
            public string Label;
            public GTA.Blip B;
            public GTA.Object Obj;
        }

        private sealed class SpareBag
        {
            /// <summary>
            /// Pos is moved onto pavement for the prop and blip, while Raw keeps the source
            /// position for duplicate checks.
            /// </summary>
            public GTA.Vector3 Pos;
            public GTA.Vector3 Raw;
            public GTA.Object Prop;
            public GTA.Blip B;
            public bool Taken;
            public bool Frozen;
            public int PlacedAt;
            public int NextTry;
            public string Source;
        }

        private sealed class Crook
        {
            public GTA.Ped P;
            /// <summary>
            /// Last time a ped blip was matched to this ped.
            /// </summary>
            public int LastBlip;
        }
    }
}
