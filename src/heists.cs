/*
 * Runs a criminal job loop on a 250 ms script tick. The F6 menu picks a shop, an armored transport
 * or a guarded luxury car, and OnTick then moves the state field from going in (1) to in the job
 * (2) to getaway (3) and back to idle (0), handing each tick to TickShop or TickTruck by tier.
 * Every finished job goes through StartGetaway, which banks the take as dirty cash and places a
 * drop-off. From there the player either presses the contact key at the fence for Deliver, which
 * takes a cut, or keeps the cash through KeepTheCash, which costs turf loyalty. Street hold-ups
 * run on every tick while the player is alive, whatever the job state, and Cleanup is the shared
 * reset for spawned peds, vehicles, blips and the bag. Save and Load keep only the rep, done and
 * street counters, as a small text file in the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// Criminal profession with four ways to earn: hold up a random pedestrian
    /// (aim a weapon at them), hit a small shop (clerk + guards, a register timer),
    /// hit an armored transport, or stop a rich man's car with bodyguards. After the
    /// job a contact appears at a secluded drop-off; walk up and press U to hand over
    /// the dirty cash for clean money minus his cut (state kept in GTA4Heists.sav).
    /// </summary>
    public class Heists : Script
    {
        // ---------------- state ----------------
        private readonly Random rng = new Random();
        /// <summary>
        /// Raw heist reputation: it goes up by one per finished job (delivered or kept) and is
        /// saved. Menu gates use EffRep, not this value.
        /// </summary>
        private int rep;
        private int done;                    // heists completed (stat only)
        /// <summary>
        /// Each paid street hold-up adds one. EffRep counts it only in whole groups of five.
        /// </summary>
        private int street;                 // street hold-up counter
        /// <summary>
        /// Effective rep needed for the armored transport; the menu label and Act both check it.
        /// </summary>
        private const int TruckRep = 5;
        private int state;                  // 0 none, 1 going in, 2 in the job, 3 getaway
        private int tier;                   // 2 shop, 3 transport, 4 rich man's car
        private SpotPlace shop;             // the robbable shop (tier 2)
        private bool siteSpawned;
        /// <summary>
        /// For tiers 3 and 4 the first entry is always the vehicle's driver. TickVipCase treats it
        /// as the rich man, and DropVipCase uses it to decide whether someone is still aboard.
        /// </summary>
        private readonly List<Npc> guards = new List<Npc>();
        private Ped clerk;
        /// <summary>
        /// Raised by dt while the player is within 8 m and lowered 1.5 times as fast when farther
        /// away; the register opens when it reaches regNeed.
        /// </summary>
        private float progress;             // seconds spent at the counter with the clerk up
        private Ped fence;
        private Blip fenceBlip;
        private Blip dropBlip;
        private Vector3 sitePos;
        private Vector3 dropPos;
        private int loot;
        /// <summary>
        /// Absolute Environment.TickCount deadline in ms: 15 minutes from the job pick, reset to 5
        /// minutes at the getaway. OnTick pushes it forward while a police chase freezes the clock.
        /// </summary>
        private int endTime;
        /// <summary>
        /// Previous tick time, used only to derive dt in OnTick.
        /// </summary>
        private int lastTick;
        /// <summary>
        /// Lets OnTick react to death once, on the tick the player goes down, rather than on every
        /// tick while dead.
        /// </summary>
        private bool wasDead;
        /// <summary>
        /// The getaway car and its driver exist only if the crew-driver option was on when
        /// StartGetaway ran.
        /// </summary>
        private Vehicle getCar;
        private Ped getDriver;
        private Blip getBlip;
        /// <summary>
        /// True once the player sits in the getaway car and the driver has been sent to the
        /// drop-off; it stops TickGetaway from re-sending the order.
        /// </summary>
        private bool riding;
        /// <summary>
        /// Stays true until the next StartGetaway, so Deliver can take 10 points off the contact's
        /// cut.
        /// </summary>
        private bool usedDriver;
        private int lootMin, lootMax;       // loot band of the robbed shop
        /// <summary>
        /// 12 s for the underground gun shop and 8 s for any other store, which is about 48 or 32
        /// ticks in range at 250 ms.
        /// </summary>
        private float regNeed;              // seconds of counter time to open the register
        private Vehicle truck;
        /// <summary>
        /// Set once the vehicle goes faster than 3. Without it a vehicle that spawned parked would
        /// already count as stopped by the player.
        /// </summary>
        private bool truckMoved;
        /// <summary>
        /// Shared by both loops: in the shop it means the guards were told to fight, and on the
        /// road it means the crew left the vehicle.
        /// </summary>
        private bool guardsOut;
        /// <summary>
        /// Shop tier only: once true, the clerk is held and the register counter runs.
        /// </summary>
        private bool timerOn;
        /// <summary>
        /// Starts at 0, so the first eligible tick of a tier-4 job sends the car on a new route at
        /// once.
        /// </summary>
        private int nextVipRoute;
        /// <summary>
        /// Milliseconds spent on foot next to the bag; it climbs by 250 per tick and goes back to 0
        /// when the player steps away.
        /// </summary>
        private int caseNear;
        private bool caseDown;
        /// <summary>
        /// Blocks a second DropVipCase after the bag was picked up.
        /// </summary>
        private bool caseTaken;
        private GTA.Object vipCase;
        private Blip caseBlip;
        private Vector3 casePos;
        /// <summary>
        /// The hold-up in progress; null when no one is being robbed.
        /// </summary>
        Ped holdTarget;                     // street hold-up victim
        bool holdHands;
        int holdStart;
        /// <summary>
        /// Last time HandsUp was re-issued to the victim or the clerk, so it can be repeated every
        /// 8 s.
        /// </summary>
        int lastHands;                      // re-assert hands up (task decays)
        string lastErr;
        /// <summary>
        /// Time the aim on the victim was lost; 0 means the aim is held.
        /// </summary>
        int aimLostSince;

        // ---------------- construction ----------------
        public Heists()
        {
            Boot.Enter("Heists");
            // The interval sets the scale of the tick-counted thresholds: caseNear grows 250 per
            // tick and slowTicks counts ticks, so a different interval changes those timings.
            Interval = 250;
            lastTick = Environment.TickCount;
            // Load runs before the handlers are attached, so the first menu already shows the
            // saved rep.
            Load();
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("Heists");
        }

        // ---------------- helpers ----------------
        private int EffRep { get { return rep + street / 5 + Rep.HeistBonus(); } }
        private bool Aiming(Ped pl) { return Compat.AimingNow(Player, pl); }
        private readonly MenuState menu = new MenuState();
        /// <summary>
        /// Snapshot of the stores shown in the last menu. Act maps ids 100 to 107 back into it, so
        /// it must not change between OpenMenu and the confirm.
        /// </summary>
        private readonly System.Collections.Generic.List<SpotPlace> shopList = new System.Collections.Generic.List<SpotPlace>();
        /// <summary>
        /// Goes up by dt while the player aims at the clerk within 7 m and comes down at the same
        /// rate otherwise; 2 s starts the robbery.
        /// </summary>
        private float holdAim;    // seconds the player has been aiming at the clerk
        /// <summary>
        /// Takes the shared Ui.Owner slot only when no other system holds it and the player is
        /// alive. The ids added here drive Act: 100+k for listed stores and 3, 4, 5 while idle, 8
        /// during the getaway, 9 while going in or in the job, and -1 for lines that are only
        /// information.
        /// </summary>
        private void OpenMenu()
        {
            if (Ui.Owner != null) return;
            Ped pl = Player.Character; if (!Compat.Ok(pl)||Compat.Dead(pl)) return;
            Ui.Owner = "heist"; menu.Sel = 0; menu.Clear();
            menu.Title = "HEISTS  Cash $" + Player.Money + "  Rep " + EffRep + "  (street hold-ups: aim at a pedestrian)";
            shopList.Clear();
            if (state == 0)
            {
                // The stores known to the player: the map icons, the places marked by hand,
                // and dealerships. With none, the menu offers to mark the one you stand in.
                var owned = new List<SpotPlace>(MapBlips.Stores());
                owned.AddRange(StoreBook.All());
                foreach (var d in Spots.Near("dealership", pl.Position, 2500))
                { if (d.Real) owned.Add(new SpotPlace { Pos=d.Pos, Heading=d.Heading, Name="Car dealership", Real=true }); }
                // Generic shop spots within 1200 m are added only when fewer than three stores
                // were found. In the filter below, stores marked by hand are never removed.
                if (owned.Count<3) owned.AddRange(Spots.Near("shop", pl.Position, 1200));
                // closed areas and closed outlets are no heist
                owned.RemoveAll(s=> s.Name!="Store (marked)"
                    ? !Areas.Open(s.Pos) || Spots.IsClosedOutlet(s)
                    : false);
                // Nearest first by 2D distance; only the first eight are kept, which matches the
                // 100 to 107 id range Act accepts.
                owned.Sort((a, b)=>Ui.Dist2D(a.Pos,pl.Position).CompareTo(Ui.Dist2D(b.Pos,pl.Position)));
                for (int k = 0; k < owned.Count && k < 8; k++) shopList.Add(owned[k]);
                if (shopList.Count == 0)
                {
                    // The icon count is only used in the message; if reading it fails, the message
                    // shows 0.
                    int known = 0; try { known = MapBlips.Stores().Count; } catch { }
                    menu.Add(-1, "No store known (" + known + " icons seen). Stand at a store and pick \"Mark THIS place as a store\" below");
                }
                for (int k = 0; k < shopList.Count; k++)
                {
                    int lo, hi, rq; Loot(shopList[k].Name, out lo, out hi, out rq);
                    // The rep requirement appears in brackets only when EffRep falls short; Act
                    // checks it again on confirm.
                    menu.Add(100+k, "T2 " + shopList[k].Name + " (" + (int)Ui.Dist2D(pl.Position, shopList[k].Pos) + " m) $" + lo + "-" + hi + (EffRep<rq?" [rep "+rq+"]":""));
                }
                menu.Add(5, "Mark THIS place as a store (it joins the list above)");
                menu.Add(3, "T3 Armored transport  $12000-20000" + (EffRep<TruckRep?" [rep "+TruckRep+"]":""));
                menu.Add(4, "T4 Rich car with bodyguards  $15000-30000" + (EffRep<7?" [rep "+7+"]":""));
            }
            else if (state == 3)
            {
                // This option exists only in state 3; choosing it runs KeepTheCash with its
                // loyalty loss.
                menu.Add(8, "Keep the dirty cash ($" + loot + ") and skip the contact: your turfs lose " + JobRules.KeepLoyaltyLoss(tier) + " loyalty");
                // Dividing by 60 truncates, so the last minute shows as 0 min left.
                menu.Add(-1, "Or take it to the contact (U): clean money minus his cut. " + (JobRules.SecondsLeft(endTime, Environment.TickCount) / 60) + " min left.");
            }
            else
            {
                // The argument is true only while in the job, so going in and in the job can carry
                // different penalties.
                menu.Add(9, "Abort current heist (heist rep " + JobRules.HeistAbortRep(state == 2) + ")");
            }
        }
        /// <summary>
        /// Releases Ui.Owner only if this menu holds it, so it never frees another system's menu.
        /// </summary>
        private void CloseMenu() { if (Ui.Owner == "heist") Ui.Owner = null; menu.Clear(); }
        /// <summary>
        /// Closes the menu first, so every path, refusals included, leaves Ui.Owner free.
        /// </summary>
        private void Act(int id)
        {
            CloseMenu();
            if (id == 5)
            {   // mark the store you are standing in, for next time
                Ped c = Player.Character; if (Compat.Ok(c))
                    Ui.Msg(StoreBook.Book.Add(c.Position) ? "Marked as a store: it shows in this list (F6)." : "This place is already marked.");
            }
            else if (id == 8) { KeepTheCash("You skipped the contact."); }
            else if (id == 9)
            {
                // The penalty is read before Cleanup, because Cleanup puts state back to 0 and
                // state == 2 selects the in-job value.
                int lose = JobRules.HeistAbortRep(state == 2); Cleanup(); Rep.Add("heist", lose, "heist abandoned");
                Ui.Msg("Heist aborted (heist reputation " + lose + ").");
            }
            else
            {
                // Job ids do nothing unless idle, in case the menu was opened before a job began.
                if (state != 0) return;
                Ped a = Player.Character;
                if (id >= 100 && id < 108)
                {   // a shop, from the list
                    // Example: id 103 selects shopList[3]; an index past the list ends the call.
                    int k = id - 100; if (k >= shopList.Count) return;
                    shop = shopList[k];
                    int lo, hi, rq; Loot(shop.Name, out lo, out hi, out rq);
                    if (EffRep < rq) { Ui.Msg("Nobody trusts you with this one yet (rep " + rq + "). Hold up pedestrians first."); return; }
                    lootMin = lo; lootMax = hi;
                    // The register time is set per job here, next to the loot band read just
                    // above.
                    regNeed = (shop.Name == "Underground gun shop") ? 12f : 8f;
                    // Every per-job flag is set here, because Cleanup does not reset guardsOut,
                    // timerOn or holdAim. 900000 ms gives 15 minutes.
                    tier = 2; sitePos = shop.Pos; siteSpawned = false; progress = 0f; guardsOut=false; timerOn=false; holdAim=0f; state = 1; caseTaken=false; endTime = Environment.TickCount + 900000;
                    // The previous site blip goes before the new one is made, so only one yellow
                    // site marker exists.
                    Util.DropBlip(ref siteBlip);
                    try { siteBlip = Blip.AddBlip(sitePos); if (siteBlip != null) { siteBlip.Color = BlipColor.Yellow; Util.NameBlip(siteBlip, shop.Name); } } catch { }
                    Phone.Send("HEIST", shop.Name + " - register is fat tonight. Hold the clerk up (or take him out) to start the timer.");
                    Ui.Msg("Head to " + shop.Name + " (yellow blip). Point a weapon at the clerk, or take him out, to start the robbery timer.");
                }
                else if (id == 4)
                {   // rich man in a luxury car with bodyguards
                    // Effective rep 7 is needed; the menu label uses the same number.
                    if (EffRep < 7) { Ui.Msg("Not yet - a rich target with bodyguards needs rep " + 7 + "."); return; }
                    tier = 4;
                    // The spawn comes before any state change, so a failed spawn leaves the player
                    // idle with nothing to clean up.
                    if (!SpawnVip(a)) { Ui.Msg("Couldn't find a road for the convoy here. Try another area."); return; }
                    // slowTicks is reset here because Cleanup does not clear it, and a count left
                    // from a past job would make the crew leave the vehicle early.
                    progress=0f; siteSpawned=true; truckMoved=false; slowTicks=0; guardsOut=false; state=1; caseTaken=false; endTime = Environment.TickCount + 900000;
                    Phone.Send("HEIST", "A rich man in a luxury car is driving around with bodyguards and a duffel bag full of cash. Stop the car and take him out - his bag falls on the ground: walk up and pick it up.");
                    Ui.Msg("A luxury car with bodyguards is cruising nearby (yellow blip). Stop it.");
                }
                else if (id == 3)
                {   // armored transport
                    if (EffRep < TruckRep) { Ui.Msg("Not yet - armored transports need rep " + TruckRep + "."); return; }
                    tier = 3;
                    // Same order as the rich-man branch: tier is set, but state stays 0 unless the
                    // vehicle spawns.
                    if (!SpawnTruck(a)) { Ui.Msg("Couldn't find a road for the transport here. Try another area."); return; }
                    progress=0f; siteSpawned=true; truckMoved=false; slowTicks=0; guardsOut=false; state=1; caseTaken=false; endTime = Environment.TickCount + 900000;
                    Phone.Send("HEIST", "Armored transport on the move. Stop it, deal with the guards, open the back.");
                    Ui.Msg("An armored transport is driving around nearby (blip). Stop it.");
                }
            }
        }

        // Loot band and required rep by store kind
        private static void Loot(string name, out int min, out int max, out int rep)
        {
            // Any store name not listed here gets the default band of 2000 to 5000 at rep 2.
            if (name == "Underground gun shop") { min = 6000; max = 12000; rep = 3; }
            else if (name == "Car dealership") { min = 3000; max = 7000; rep = 2; }
            else { min = 2000; max = 5000; rep = 2; }
        }

        /// <summary>
        /// Puts the job back to idle and releases its peds, vehicle, blips and bag. It is the
        /// shared end for success, failure, abort and death, and it clears the dye-pack tag. Rep,
        /// done, street and any street hold-up are left alone.
        /// </summary>
        private void Cleanup()
        {
            ClearGetaway();
            Bus.TaggedUntil = 0;
            state = 0; progress = 0f; siteSpawned = false; caseTaken=false; Util.DropBlip(ref siteBlip); Util.DropBlip(ref dropBlip);
            Util.DropBlip(ref fenceBlip);
            // The fence and the clerk are first sent to wander and then released; guards are only
            // released.
            Bus.RemoveSpecial(fence); if (Compat.Ok(fence)){Compat.Wander(fence); try{fence.NoLongerNeeded();}catch{}} fence=null;
            foreach (Npc n in guards) { Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P); if (Compat.Ok(n.P)) { try { n.P.NoLongerNeeded(); } catch { } } }
            guards.Clear();
            Bus.RemoveSpecial(clerk); if (Compat.Ok(clerk)){Compat.Wander(clerk); try{clerk.NoLongerNeeded();}catch{}} clerk=null;
            // Only the vehicle's reference is dropped here; its crew went through the guards loop
            // above.
            if (Compat.Ok(truck)) { try { truck.NoLongerNeeded(); } catch { } } truck=null;
            RemoveVipCase();
        }

        // ---------------- tier 2: small shop ----------------
        private void SpawnShop()
        {
            // The clerk spawns at the store position. If that fails, Cleanup ends the whole job.
            Ped c = Compat.Spawn(Cfg.ShopModels, sitePos, rng);
            if (c == null) { Cleanup(); Ui.Msg("Couldn't get the shop ready. Job scrapped."); return; }
            // Faces the clerk opposite the store's heading.
            try { c.Heading = shop.Heading + 180f; } catch { }
            Compat.Stand(c); Bus.AddSpecial(c);
            clerk = c;
            // up to two gang guards inside
            int g = (shop.Name == "Underground gun shop") ? 2 : (rng.NextDouble() < 0.4 ? 1 : 0);
            for (int i = 0; i < g; i++)
            {
                // Each guard spawns 2 to 6 m from the store.
                Ped p = Util.SpawnHostile(Ui.Around(sitePos, rng, 2f, 6f), rng, Cfg.GangModels,
                    shop.Name == "Underground gun shop" ? 2 : 0);
                if (p != null) { Compat.Stand(p); Bus.AddSpecial(p); guards.Add(new Npc { P = p }); }
            }
            // Set even if some guards failed to spawn, so TickShop does not call this again.
            siteSpawned = true;
        }

        // ---------------- tier 3: armored transport ----------------
        private bool SpawnTruck(Ped pl)
        {
            // The transport starts on a road 170 to 260 m from the player. The two vehicle models
            // are tried in order and the first valid one is kept.
            var spot = Util.RoadSpot(pl.Position, rng, 170f, 260f);
            Vehicle v = null;
            foreach (string mod in new string[] { "stockade", "boxville" })
            {
                try { v = Util.MakeCar(new Model(mod), spot); } catch { }
                if (Compat.Ok(v)) break; v = null;
            }
            if (v == null) return false;
            Ped driver = Compat.Spawn(Cfg.GangModels, spot, rng);
            Ped shotgun = Compat.Spawn(Cfg.GangModels, spot, rng);
            // Only the driver is required; without the second ped there is just one fewer guard.
            if (driver == null) { try { v.Delete(); } catch { } return false; }
            // In this API seat -1 is the driver's seat and 0 the front passenger seat.
            Util.Warp(driver, v, (VehicleSeat)(-1));
            // The driver is added to guards first, so guards[0] is the driver, as DropVipCase
            // expects.
            Compat.Arm(driver); Bus.AddSpecial(driver); guards.Add(new Npc { P = driver });
            if (shotgun != null) { Util.Warp(shotgun, v, (VehicleSeat)0); Compat.Arm(shotgun); Bus.AddSpecial(shotgun); guards.Add(new Npc { P = shotgun }); }
            truck = v;
            // The destination is another road point 900 to 1400 m away, so the vehicle keeps
            // moving until the player stops it.
            var dest = Util.RoadSpot(spot, rng, 900f, 1400f);
            try { driver.Task.DriveTo(v, dest, 35f, true, false); } catch { }
            Util.DropBlip(ref siteBlip);
            // The blip is attached to the vehicle, so it moves with the transport.
            try { siteBlip = v.AttachBlip(); siteBlip.Color = BlipColor.Yellow; Util.NameBlip(siteBlip, "Armored transport"); } catch { }
            return true;
        }

        // The duffel bag on the ground (yellow blip): walk up to it to take it.
        private void DropVipCase(Vector3 at)
        {
            // Stops a second bag, both after a pickup and once the getaway has begun.
            if (caseTaken || state==3) return;
            caseDown = true; caseNear = 0;
            // The vehicle heading in radians plus a quarter turn gives a point to its side.
            // Example: heading 0 gives an angle of 90 degrees, an offset of +2.4 on Y.
            double ang = 0; try { if (Compat.Ok(truck)) ang = truck.Heading * Math.PI / 180.0 + Math.PI / 2; } catch {}
            bool onTruck = false;
            try { onTruck = guards.Count > 0 && Compat.Ok(guards[0].P) && guards[0].P.isInVehicle(); } catch { }
            // with a guard still inside, the bag lands beside the vehicle
            casePos = onTruck
                ? new Vector3(at.X + (float)Math.Cos(ang) * 2.4f, at.Y + (float)Math.Sin(ang) * 2.4f, at.Z - 0.6f)
                : new Vector3(at.X + 0.8f, at.Y + 0.5f, at.Z - 0.8f);
            // The prop's height comes from the ground under the spot plus 0.35, so it rests on the
            // surface rather than at the computed Z.
            vipCase = Props.Spawn(Props.Duffel, new Vector3(casePos.X, casePos.Y, Util.GroundZ(casePos, casePos.Z + 0.6f) + 0.35f));
            Util.DropBlip(ref caseBlip);
            // A larger yellow blip marks the bag; its name depends on the tier.
            try { caseBlip = Blip.AddBlip(casePos); if (caseBlip != null) { caseBlip.Color = BlipColor.Yellow; Util.NameBlip(caseBlip, tier==4?"Rich man's duffel bag":"Cash from the transport (duffel bag)"); caseBlip.Scale=1.2f; } } catch { }
            Game.DisplayText(tier==4 ? "The rich man is down - his duffel bag of cash fell to the ground! Walk up to it and pick it up." : "The guards are down - a DUFFEL BAG of cash fell out of the money truck! Walk up to it and pick it up.", 5500);
        }
        /// <summary>
        /// Resets caseDown and caseNear as well, so TickVipCase goes back to waiting for a drop.
        /// </summary>
        private void RemoveVipCase() { Props.Drop(ref vipCase); Util.DropBlip(ref caseBlip); caseDown=false; caseNear=0; }
        /// <summary>
        /// Works in two phases. Before the bag is down it watches the tier-4 owner and drops the
        /// bag when he is gone or dead; after the drop it counts how long the player stands on foot
        /// beside the bag and pays out.
        /// </summary>
        private void TickVipCase(Ped pl)
        {
            if (state==3) return;
            // tier 4: the bag drops when the rich man is down
            if (!caseDown)
            {
                if (tier!=4) return;
                if (guards.Count==0) return;
                // A ped that no longer exists counts as down, just like a dead one.
                Ped g=guards[0].P; bool gaoned=!Compat.Ok(g);
                // Without an owner ped, the bag drops at the vehicle, or at the player if the
                // vehicle is gone too.
                if (gaoned || Compat.Dead(g)) { state=2; DropVipCase(gaoned?(Compat.Ok(truck)?truck.Position:pl.Position):g.Position); }
                return;
            }
            // The prop's current position is used if it still exists, since it may have moved
            // after spawning.
            Vector3 at2 = casePos; try { if(vipCase!=null && vipCase.Exists()) at2=vipCase.Position; } catch { }
            bool walking=true; try { walking=!pl.isInVehicle(); } catch { }
            // The player must be on foot within 1.8 m; leaving the range for any tick resets the
            // count.
            if (!walking || Ui.Dist(pl.Position,at2)>1.8f) { caseNear=0; return; }
            // Example: ticks give 250, 500, 750, 1000 and 1250, so the pickup happens on the fifth
            // tick, about 1.25 s. The pickup animation starts only on the first.
            caseNear+=250; if(caseNear==250) Anim.PickUp(pl); if (caseNear<1100) return;
            caseTaken = true; RemoveVipCase();
            // RemoveVipCase does not change state; this check keeps a getaway from being started
            // twice.
            if (state==3) return;
            // GiveBag is optional; with no handler there is no bag message.
            bool bag = (Bus.GiveBag != null) && Bus.GiveBag();
            // The upper bounds of Next exclude the value, so the +1 makes 30000 and 20000
            // possible.
            StartGetaway(pl, tier==4 ? rng.Next(15000, 30001) : rng.Next(12000, 20001), pl.Position);
            if (bag) Ui.Msg("You took the duffel bag and put it on your back.");
        }

        // One luxury car with the rich owner at the wheel and up to two bodyguards.
        private bool SpawnVip(Ped pl)
        {
            // The car starts on a road 170 to 260 m from the player; an area that is not open
            // refuses the job.
            var spot = Util.RoadSpot(pl.Position, rng, 170f, 260f);
            if (!Areas.Open(spot)) return false;          // a rich man does not cruise dead towns
            Vehicle v = null;
            string[] models = new string[] { "cognoscenti", "schafter", "washington", "sultan", "oracle", "feroci" };
            // A random starting index, then cycling through all six models, spreads the model
            // choice and still tries every one.
            int start=rng.Next(models.Length);
            for (int i = 0; i < models.Length && v == null; i++)
            { try { v = Util.MakeCar(new Model(models[(start+i)%models.Length]), spot); } catch { } if (!Compat.Ok(v)) v = null; }
            if (v == null) return false;
            Ped owner = Compat.Spawn(Cfg.GangModels, spot, rng);
            if (owner == null) { try { v.Delete(); } catch { } return false; }
            Util.Warp(owner, v, (VehicleSeat)(-1));
            // The owner goes into guards first, making him guards[0], the ped TickVipCase watches.
            Compat.Arm(owner); Bus.AddSpecial(owner); guards.Add(new Npc { P = owner });
            VehicleSeat[] seats = new VehicleSeat[] { (VehicleSeat)0, (VehicleSeat)1 };
            for (int i = 0; i < seats.Length; i++)
            {
                Ped b = Compat.Spawn(Cfg.GangModels, spot, rng);
                // A bodyguard that fails to spawn is skipped, so the car may carry none to two.
                if (b == null) continue;
                Util.Warp(b, v, seats[i]); Compat.Arm(b); Bus.AddSpecial(b); guards.Add(new Npc { P = b });
            }
            // Stored in truck, so TickTruck drives both the transport and the rich man's car.
            truck = v;
            try { owner.Task.DriveTo(v, Util.RoadSpot(spot, rng, 900f, 1500f), 30f, true, false); } catch { }
            Util.DropBlip(ref siteBlip);
            try { siteBlip = v.AttachBlip(); siteBlip.Color = BlipColor.Yellow; Util.NameBlip(siteBlip, "Rich man's car"); } catch { }
            return true;
        }

        // ---------------- cash in hand ----------------
        // The dirty take is banked on the spot and a contact waits at a
        // drop-off to wash it; the player has to reach him in time.
        private void StartGetaway(Ped pl, int amount, Vector3 from)
        {
            if (state==3) return;   // already carrying a take: never overwrite it, or the first one vanishes unpaid
            // Called on the same tick the pickup animation may still be playing.
            Anim.Stop(pl);
            // Example: asking 15000 while Money actually rises by 15500 gives loot 15500.
            int before=Player.Money; Bus.Earn(Player, amount, 1); loot = Math.Max(amount,Player.Money-before); state = 3; endTime = Environment.TickCount + 300000;   // DIRTY money, banked on the spot: player has 5 min to reach the contact
            Util.DropBlip(ref siteBlip);
            // The drop-off is chosen relative to where the take was picked up, not relative to the
            // player's later position.
            dropPos = PickDropOff(from);
            try { dropBlip = Blip.AddBlip(dropPos); if (dropBlip != null) { dropBlip.Color = BlipColor.Green; Util.NameBlip(dropBlip, "Drop-off"); } } catch { }
            Phone.Send("HEIST", "You have $" + loot + " in dirty cash. Your contact waits at a secluded spot (green blip): he takes the cash and gives you CLEAN money minus his cut. You have 5 minutes. If you keep the cash, your people in your turfs will not like it.");
            // The driver flags are reset per getaway; the car itself is only made when none
            // exists.
            usedDriver = false; riding = false;
            // Dye-pack roll: the cash is tagged for a while
            if (rng.NextDouble() < 0.20) { Bus.TaggedUntil = Environment.TickCount + 180000; Ui.Msg("The money has a DYE PACK - any cop that sees you will spot you. Get to the contact fast!"); }
            // crew driver with a getaway car near the job
            if (Bus.CrewDriver && !Compat.Ok(getCar)) { SpawnGetawayCar(pl, from); }
            Ui.Msg("Got $" + loot + " in cash! Take it to the contact at the green blip and press U within 5 minutes: you get it back CLEAN minus 25% (more if the cops are on you).");
        }

        /// <summary>
        /// Spawns one crew car with a driver on a road 25 to 45 m from the job. The models are
        /// tried from a random start, and a failed driver spawn deletes the car so nothing is left
        /// behind.
        /// </summary>
        private void SpawnGetawayCar(Ped pl, Vector3 from)
        {
            string[] mods = new string[] { "sultanrs", "comet", "feroci", "sentinel" };
            var spot = Util.RoadSpot(from, rng, 25f, 45f);
            Vehicle v = null;
            int start = rng.Next(mods.Length);
            for (int i = 0; i < mods.Length && v == null; i++)
            { try { v = Util.MakeCar(new Model(mods[(start + i) % mods.Length]), spot); } catch { } if (!Compat.Ok(v)) v = null; }
            if (v == null) return;
            Ped d = Compat.Spawn(Cfg.GangModels, spot, rng);
            if (d == null) { try { v.Delete(); } catch { } return; }
            Util.Warp(d, v, (VehicleSeat)(-1));
            // Only the driver joins the Special list; ClearGetaway removes him from it.
            Bus.AddSpecial(d);
            getCar = v; getDriver = d;
            try { getBlip = v.AttachBlip(); getBlip.Color = BlipColor.Cyan; Util.NameBlip(getBlip, "Getaway driver"); } catch { }
            Ui.Msg("Your crew's driver is waiting with a fast car (cyan blip). Get in the passenger seat.");
        }
        /// <summary>
        /// Releases the getaway car and driver and clears riding; usedDriver stays for Deliver to
        /// read.
        /// </summary>
        private void ClearGetaway()
        {
            Util.DropBlip(ref getBlip);
            Bus.RemoveSpecial(getDriver);
            if (Compat.Ok(getDriver)) { try { getDriver.NoLongerNeeded(); } catch { } }
            if (Compat.Ok(getCar)) { try { getCar.NoLongerNeeded(); } catch { } }
            getCar = null; getDriver = null; riding = false;
        }

        /// <summary>
        /// Example: with valid drop places, there is a 60% chance of taking a random one 300 to
        /// 1100 m away in an open area. Otherwise a secluded spot 450 to 800 m away is tried, and
        /// up to 20 retries at 300 to 800 m follow until the spot is both open and within 90 m of a
        /// road.
        /// </summary>
        private Vector3 PickDropOff(Vector3 from)
        {
            var cand = new List<SpotPlace>();
            foreach (var p in MapBlips.DropPlaces())
            {
                float d = Ui.Dist2D(p.Pos, from);
                if (d > 300f && d < 1100f && Areas.Open(p.Pos)) cand.Add(p);
            }
            if (cand.Count > 0 && rng.NextDouble() < 0.6) return Util.SecludedSpot(cand[rng.Next(cand.Count)].Pos);
            var near = Util.SecludedSpot(Ui.Around(from, rng, 450f, 800f));
            for (int i = 0; i < 20 && (!Areas.Open(near) || !Util.NearRoad(near, 90f)); i++)
                near = Util.SecludedSpot(Ui.Around(from, rng, 300f, 800f));
            // After 20 failed retries the last candidate is used anyway.
            return near;
        }

        /// <summary>
        /// Called every tick while the player is within 130 m and no fence exists, so a failed
        /// spawn is tried again next tick.
        /// </summary>
        private void SpawnFence()
        {
            var fp = Compat.Pavement(dropPos);
            Ped f = Compat.Spawn(Cfg.ShopModels, fp, rng);
            if (f == null) return;
            // The drop-off moves to the pavement point, so the HUD distance measures to where the
            // fence actually stands.
            dropPos = fp;
            Compat.Stand(f);
            Bus.AddSpecial(f);
            fence = f;
            // The drop-off blip gives way to a blip attached to the fence.
            Util.DropBlip(ref dropBlip);
            try { fenceBlip = f.AttachBlip(); fenceBlip.Color = BlipColor.Green; Util.NameBlip(fenceBlip, "Contact (drop-off)"); } catch { }
            Ui.Msg("Your contact is waiting. Walk up to him and press U.");
        }

        // ---------------- getaway: hand over the cash for the cut ----------------
        private void Deliver(Ped pl)
        {
            // The range is 6 m from a car and 3.5 m on foot.
            if (state != 3 || !Compat.Ok(fence)) return;
            bool inCar = false; try { inCar = pl.isInVehicle(); } catch { }
            if (Ui.Dist(pl.Position, fence.Position) > (inCar ? 6f : 3.5f)) return;
            // The contact's cut: 25% plus 5% per wanted star (at most 60%),
            // 10 less when the crew driver took the player there (at least 10%).
            int cut = Math.Min(60, 25 + 5 * Math.Min(6, Player.WantedLevel));
            // Example: wanted level 3 gives 25 + 15 = 40%, and 30% when the crew driver was used.
            if (usedDriver) cut = Math.Max(10, cut - 10);
            Bus.TaggedUntil = 0;   // do not seed the next job
            // The washed amount comes from JobRules using loot, the dirty balance and current
            // money. When it falls below loot, the message reports the difference as spent.
            int gave = JobRules.Launderable(loot, Bus.Dirty, Player.Money);
            if (gave <= 0) { Cleanup(); Ui.Msg("Your contact finds nothing to wash: the money is gone (spent or seized). No heist credit."); return; }
            int cutAmt = JobRules.ContactCut(cut, gave); Player.Money -= cutAmt; Bus.Dirty = Math.Max(0, Bus.Dirty - gave);   // he washes only the cash the player is still carrying
            // Example: 20000 washed at a 40% cut gives a cut of 8000 and 12000 kept, as long as
            // ContactCut returns the plain percentage.
            int keep = gave - cutAmt;
            rep++; done++;
            // Heist rep grows with tier: 6 for a shop, 8 for a transport, 10 for the rich man's
            // car.
            Rep.Add("heist", 2f + 2f * tier, "heist done");  // heist rep
            if (Bus.TrustHit != null) Bus.TrustHit(5f, "a heist");
            // Saved before Cleanup so the new rep and done counts are on disk even if a later step
            // throws.
            Save();
            Cleanup();
            string dirtNote = (gave < loot) ? " (you had spent $" + (loot - gave) + " of the take; he can only wash what you carry)" : "";
            Phone.Send("HEIST", "Contact kept " + cut + "% ($" + cutAmt + "). $" + keep + " of your cash is CLEAN now." + dirtNote);
            Ui.Msg("Heist complete: $" + keep + " clean (your contact took " + cut + "%).");
        }

        // The lazy choice: pocket the dirty bills and skip the contact. It is
        // always on the table, but the turfs that hold the player's loyalty
        // take it badly.
        private void KeepTheCash(string why)
        {
            if (state != 3) return;
            // The loss depends only on the tier and is read before Cleanup; the same value appears
            // in the menu label.
            int rift = JobRules.KeepLoyaltyLoss(tier);
            int amt = loot;
            rep++; done++;
            Rep.Add("heist", 2f + 2f * tier, "heist done");
            if (Bus.TrustHit != null) Bus.TrustHit(5f, "a heist");
            Save();
            Cleanup();
            // The loyalty hit and its mention in the phone message both depend on a handler being
            // set.
            if (Bus.TurfLoyaltyHit != null) Bus.TurfLoyaltyHit(rift, "DO NOT LIKE THAT YOU KEPT THE CASH OF A HEIST INSTEAD OF HANDING IT TO THE CONTACT");
            Phone.Send("HEIST", why + " You keep the $" + amt + " as DIRTY cash (no cut, but it needs laundering before it buys a bribe or a turf)." + (Bus.TurfLoyaltyHit != null ? " Your turfs lose " + rift + " loyalty." : ""));
            Ui.Msg("You kept the heist cash ($" + amt + ", dirty).");
        }

        /// <summary>
        /// The main job loop. Every exception is caught and logged once, so one failing call cannot
        /// stop later ticks.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Heists");
            try
            {
                Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                // dt is capped at 3 s, so a long pause adds at most 3 s to any counter.
                float dt = Math.Min(3f, (now - lastTick) / 1000f); lastTick = now;
                bool dead = Compat.Dead(pl);
                // Reacts only on the tick the player goes down: it closes the menu, ends any
                // hold-up and scraps a running job without a rep penalty.
                if (dead && !wasDead) { CloseMenu(); ReleaseHold(); if (state != 0) { Cleanup(); Ui.Msg("The job fell apart when you went down."); } }
                wasDead = dead;
                if (dead) return;
                StreetHoldup(pl, now, dt);
                if (state == 0) return;
                // police interruption: the clock freezes while players are chased
                if (Player.WantedLevel > 0 && (state == 1 || (tier == 2 && !timerOn))) endTime += (int)(dt * 1000f);
                if (now > endTime)
                {
                    // A missed contact counts as keeping the cash, not as a failure.
                    if (state == 3) { KeepTheCash("The contact did not wait any more."); return; }
                    int lose = JobRules.HeistAbortRep(state == 2); Cleanup(); Rep.Add("heist", lose, "heist failed");
                    Ui.Msg("Heist failed: out of time.");
                    return;
                }
                // The getaway branch returns first, so the tier loops never run in state 3.
                if (state == 3) { TickGetaway(pl); return; }
                if (tier == 2) TickShop(pl, now, dt); else if (tier == 3 || tier == 4) TickTruck(pl, now, dt);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // ---------------- street hold-ups ----------------
        // Aim a weapon at a civilian in the open to rob them at gunpoint.
        // The victim puts their hands up for a few seconds and hands over
        // a little cash, then runs. Every five hold-ups count as a rep point.
        private readonly List<Ped> robbed = new List<Ped>();
        private int slowTicks;        // how long the truck has been crawling

        /// <summary>
        /// Picks the nearest civilian the player aims at within 14 m and holds them. After 0.9 s of
        /// aim they raise their hands and a witness and heat check runs; after 3.5 s they pay and
        /// flee. Losing the aim for more than 1.3 s, a gap over 16 m, a menu or a vehicle ends the
        /// hold-up.
        /// </summary>
        private void StreetHoldup(Ped pl, int now, float dt)
        {
            bool inCar = false; try { inCar = pl.isInVehicle(); } catch { }
            // A menu owned by any system ends the hold-up, so keys and aim are not shared with
            // another screen.
            if (Ui.Owner != null || inCar) { ReleaseHold(); return; }

            if (holdTarget == null)
            {
                // look for a target the player is aiming at: civilian, in the open,
                // close to the player, not someone being robbed already
                Ped best = null; float bestD = 14f;
                // The 14 m radius matches bestD, so only the closest aimed-at ped within it wins.
                Ped[] near = World.GetPeds(pl.Position, 14f);
                if (near == null) return;
                foreach (Ped c in near)
                {
                    if (!Compat.Ok(c) || c.Equals(pl) || Compat.Dead(c)) continue;
                    // Cops and peds other systems have claimed as Special are never held up.
                    if (Compat.IsCop(c) || Bus.Special.Contains(c)) continue;
                    // Anyone in the last 40 paid hold-ups is skipped.
                    if (robbed.Contains(c)) continue;
                    bool civInCar = false; try { civInCar = c.isInVehicle(); } catch { }
                    if (civInCar) continue;
                    // never rob a drug dealer's customer
                    Ped buyer = Bus.DrugDealerNear != null ? Bus.DrugDealerNear(c.Position, 1.5f) : null;
                    if (buyer != null && buyer.Equals(c)) continue;
                    if (!Compat.AimedAt(Player, c)) continue;        // the player must hold a weapon ON them
                    float d = Ui.Dist(c.Position, pl.Position);
                    if (d < bestD) { bestD = d; best = c; }
                }
                if (best == null) return;
                holdTarget = best; holdStart = now;
                holdHands = false; lastHands = 0; aimLostSince = 0;
                Compat.Stand(best);
                // Added to Special so other systems leave the victim alone; every way out of the
                // hold-up removes them again.
                Bus.AddSpecial(best);
                return;
            }

            // a robbery in progress
            if (!Compat.Ok(holdTarget) || Compat.Dead(holdTarget) || Ui.Dist(holdTarget.Position, pl.Position) > 16f)
            { ReleaseHold(); return; }
            // losing the aim keeps the hands-up hold alive for a beat before giving up
            if (!Compat.AimedAt(Player, holdTarget))
            {
                if (aimLostSince == 0) aimLostSince = now;                  // the aim just dropped: start the grace clock
                else if (now - aimLostSince > 1300) { ReleaseHold(); return; }   // gave up on the shot: the hold is over
            }
            else aimLostSince = 0;                                          // still on the mark: grace resets

            // Timeline from the start: hands up after 900 ms, payment after 3500 ms.
            int atPoint = now - holdStart;
            if (!holdHands && atPoint > 900)
            {
                holdHands = true;
                try { holdTarget.Task.HandsUp(12000); } catch { }
                Ui.Msg("Hands up! Keep aiming at them.");
                // this counts as a crime (witnesses + heat like any other robbery)
                Bus.Witness("Hold-up", 1, 10000);
                // Heat is raised only when a cop is within 30 m.
                if (Util.CopSees(pl, 30f)) Bus.RaiseHeat(Player, 1, "A cop saw the hold-up!");
            }
            // hands-up keeps decaying to idle: re-assert while the aim holds
            if (holdHands && now - lastHands > 8000)
            { lastHands = now; try { holdTarget.Task.HandsUp(12000); } catch { } }

            if (holdHands && atPoint > 3500)
            {
                // handed over
                int amt = rng.Next(40, 360);
                // The amount is 40 to 359, since Next excludes its upper bound.
                Bus.Earn(Player, amt, 1);
                street++;
                // Example: the 7th hold-up shows 2/5.
                Ui.Msg("They hand over $" + amt + ".  Street rep: " + (street % 5) + "/5 to the next rep point.");
                if (Bus.IllegalAct != null) Bus.IllegalAct();
                robbed.Add(holdTarget);
                // The oldest entry is dropped once there are more than 40, so a ped can be robbed
                // again later.
                if (robbed.Count > 40) robbed.RemoveAt(0);
                Ped done = holdTarget;
                // Cleared before the victim flees, so the next tick starts a new search instead of
                // checking this ped.
                holdTarget = null;
                Bus.RemoveSpecial(done);
                Save();
                Util.Flee(done, pl);
            }
        }

        /// <summary>
        /// Lets the victim go without a payout and without adding them to robbed, so the same ped
        /// can be targeted again at once.
        /// </summary>
        private void ReleaseHold()
        {
            if (holdTarget != null) Bus.RemoveSpecial(holdTarget);
            if (holdTarget != null && Compat.Ok(holdTarget)) Compat.Wander(holdTarget);
            holdTarget = null; holdHands = false;
        }

        // ---------------- tier 2 loop ----------------
        private void TickShop(Ped pl, int now, float dt)
        {
            // The clerk and guards spawn only once the player is within 120 m of the store.
            if (!siteSpawned && Ui.Dist2D(pl.Position, sitePos) < 120f) SpawnShop();
            if (!siteSpawned) return;
            bool clerkAlive = Compat.Ok(clerk);
            bool clerkDown = !clerkAlive || Compat.Dead(clerk);
            // With no clerk left, distance is measured to the store position.
            float d = clerkAlive ? Ui.Dist(pl.Position, clerk.Position) : Ui.Dist(pl.Position, sitePos);
            // Once the player comes within 35 m, the guards are set to fight, one time per job.
            if (!guardsOut && d < 35f) { guardsOut = true; foreach (Npc g in guards) if (Compat.Ok(g.P)) Util.Fight(g.P, pl); }
            if (!timerOn)
            {
                if (clerkDown)
                {
                    // only a clerk the player took out starts the robbery
                    bool yours = clerkAlive && Compat.DamagedBy(clerk, pl);
                    // Only a clerk who still exists and was damaged by the player starts the
                    // timer. A clerk who no longer exists clears siteSpawned, so the store spawns
                    // again on the next tick in range.
                    if (yours) { timerOn = true; state = 2; Bus.RaiseAlarm(Player, 2, "The clerk is down and the alarm is on", sitePos); }
                    else if (!clerkAlive) { siteSpawned = false; clerk = null; }
                }
                else if (Aiming(pl) && d < 7f)
                {
                    holdAim += dt;
                    // Example: at 0.25 s per tick, 8 ticks of steady aim within 7 m reach 2 s.
                    if (holdAim >= 2f)
                    {   // hands up: robbery in progress
                        timerOn = true; state = 2; lastHands = 0;
                        Compat.Stand(clerk); try { clerk.Task.HandsUp(12000); } catch { }
                        Ui.Msg("The clerk has his hands up. Stay close - the register is opening.");
                        Bus.Witness("Robbery", 2, 10000);
                        if (Util.CopSees(pl, 30f)) Bus.RaiseHeat(Player, 2, "A cop saw the robbery!");
                    }
                }
                else holdAim = Math.Max(0f, holdAim - dt);
            }
            else
            {
                // keep the clerk's hands up while the timer runs
                if (!clerkDown && now - lastHands > 8000) { lastHands = now; try { clerk.Task.HandsUp(12000); } catch { } }
                // Within 8 m the register fills; farther away it drains at 1.5 times the rate.
                // Example: 4 s gathered drains in about 2.7 s.
                if (d < 8f)
                {
                    progress += dt;
                    if (progress >= regNeed)
                    {
                        // the register popped: the alarm goes out (police + witnesses)
                        Bus.RaiseAlarm(Player, 2, "The alarm is ringing", sitePos);
                        // StartGetaway sets state 3, so from the next tick OnTick sends control to
                        // TickGetaway instead of here.
                        StartGetaway(pl, rng.Next(lootMin, lootMax), pl.Position);
                    }
                }
                else progress = Math.Max(0f, progress - dt * 1.5f);
            }
        }

        // ---------------- tier 3/4 loop ----------------
        private void TickTruck(Ped pl, int now, float dt)
        {
            // During the getaway this loop does nothing unless a bag is still on the ground.
            if (state==3 && !caseDown) return;
            // the vehicle is gone and the bag never dropped: the job is over
            if (!Compat.Ok(truck) && !caseDown) { Cleanup(); Ui.Msg(tier==4?"The rich man's car is gone. Job failed.":"The transport is gone. Job failed."); return; }
            if (!Compat.Ok(truck)) { TickVipCase(pl); return; }   // gone with the bag already out: only the bag is left to pick up
            // Distance to the vehicle gates every trigger below: 30 m for gunfire or aim, 40 m for
            // a stop, 25 m for the tier-3 drop.
            float d = Ui.Dist(pl.Position, truck.Position);
            float spd = 0f; try { spd = truck.Speed; } catch { }
            // Once set, truckMoved stays true for the rest of the job.
            if (spd > 3f) truckMoved = true;
            // Runs before the triggers below, so a bag dropped this tick is first picked up on the
            // next one.
            if (tier == 3 || tier == 4) TickVipCase(pl);
            // rich man's car: pick a new route every 90 seconds
            if (tier == 4 && !guardsOut && !caseDown && now >= nextVipRoute && guards.Count > 0 && Compat.Ok(guards[0].P))
            { nextVipRoute = now + 90000; try { guards[0].P.Task.DriveTo(truck, Util.RoadSpot(truck.Position, rng, 800f, 1500f), 30f, true, false); } catch { } }
            // guards pile out on gunfire they can hear or a weapon aimed at them
            if (!guardsOut && d < 30f && ((Bus.Shooting() && d < Bus.HearCivs) || Aiming(pl)))
            {
                // Gunfire the crew can hear or a weapon aimed at them raises the alarm at level 3
                // and starts the fight.
                guardsOut = true; state = 2; Bus.RaiseAlarm(Player, 3, "Armored transport attack", truck.Position);
                foreach (Npc g in guards) if (Compat.Ok(g.P)) { try { g.P.Task.LeaveVehicle(truck, false); } catch { } Util.Fight(g.P, pl); }
            }
            // a moving vehicle brought to a stop near the player: guards pile out
            if (!guardsOut && truckMoved)
            {
                // Any tick at 1.2 or faster restarts the count.
                if (spd < 1.2f) slowTicks++; else slowTicks = 0;
                // More than 12 slow ticks, about 3.25 s at 250 ms, within 40 m makes the crew get
                // out. Unlike the gunfire trigger, this one raises no alarm.
                if (slowTicks > 12 && d < 40f)
                {
                    guardsOut = true; state = 2;
                    foreach (Npc g in guards) if (Compat.Ok(g.P)) { try { g.P.Task.LeaveVehicle(truck, false); } catch { } Util.Fight(g.P, pl); }
                }
            }
            // all guards of the transport down: the cash drops behind the truck
            if (guardsOut)
            {
                bool any = false;
                foreach (Npc g in guards) if (Compat.Ok(g.P) && !Compat.Dead(g.P)) any = true;
                // The transport bag drops only once every guard is gone or dead and the player is
                // within 25 m; tier 4 uses the owner check in TickVipCase instead.
                if (tier==3 && !any && !caseDown && !caseTaken && state!=3 && d<25f)
                {
                    // Heading plus a half turn points behind the vehicle, and the bag lands 3.4 m
                    // back.
                    double ang = 0; try { ang = truck.Heading * Math.PI / 180.0 + Math.PI; } catch {}
                    DropVipCase(new Vector3(truck.Position.X + (float)Math.Cos(ang) * 3.4f, truck.Position.Y + (float)Math.Sin(ang) * 3.4f, truck.Position.Z + 0.8f));
                    state = 2;
                }
            }
        }

        // ---------------- getaway: fence + driver ----------------
        private void TickGetaway(Ped pl)
        {
            // The fence spawns only once the player is within 130 m of the drop-off.
            if (fence == null && Ui.Dist2D(pl.Position, dropPos) < 130f) SpawnFence();
            if (Compat.Ok(getCar) && Compat.Ok(getDriver) && !riding)
            {
                // Only the getaway car counts; any other vehicle does not trigger the ride.
                bool inCar = false; try { inCar = pl.isInVehicle() && pl.CurrentVehicle.Equals(getCar); } catch { }
                if (inCar)
                {
                    riding = true; usedDriver = true;
                    Util.DropBlip(ref getBlip);
                    // The driver heads for dropPos as it stands now, which may be before
                    // SpawnFence moves it to the pavement.
                    try { getDriver.Task.DriveTo(getCar, dropPos, 70f, false, false); } catch { }
                    Ui.Msg("Driver: hold on, I know the back roads.");
                }
            }
        }

        // ---------------- menu ----------------
        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            // Errors from key handling are logged once and swallowed, so they cannot stop later
            // key events.
            try
            {
                // The pressed key goes through Ui.Pad before any comparison, so all checks below
                // use its result.
                Keys k = Ui.Pad(e.Key);
                // the menus are owner-gated: only react to OUR menu, never steal another system's keys
                if (Ui.Owner == "heist")
                {
                    MenuAct a0 = menu.Key(k);
                    if (a0 == MenuAct.Confirm) Act(menu.SelectedId);
                    else if (a0 == MenuAct.Close || k == KeyMenu) CloseMenu();
                    return;
                }
                // getaway payout key must not steal other UI keys - only when no menu is open
                if (k == Cfg.KeyContact && Ui.Owner == null && state == 3)
                { Ped p = Player.Character; if (Compat.Ok(p)) Deliver(p); return; }
                // OpenMenu itself refuses when another system owns the UI.
                if (k == KeyMenu) OpenMenu();   // F6
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // ---------------- HUD (active hold-up and job; menu list) ----------------
        private Blip siteBlip;
        /// <summary>
        /// Draws the menu while it is open, then a right-side panel with the hold-up countdown and
        /// the job status.
        /// </summary>
        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Heists");
            try
            {
                if (Ui.Owner == "heist") menu.Draw(e);
                Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
                var lines = new List<string>();
                if (holdTarget != null && holdHands)
                    lines.Add("HOLD-UP: keep aiming (" + Math.Max(0, (5000 - (Environment.TickCount - holdStart)) / 1000) + " s)");
                if (state != 0)
                {
                    // Example: 125 s left shows as 2:05.
                    int left = Math.Max(0, (endTime - Environment.TickCount) / 1000);
                    lines.Add("HEIST T" + tier + ": " + (tier==2 && shop!=null?shop.Name:(tier==4?"Rich man's car":"Armored transport")) + "  " + (left / 60) + ":" + (left % 60).ToString("00"));
                    // Each state has its own hint line, chosen by tier and by whether the site has
                    // spawned or the bag is down.
                    if (state == 1) lines.Add(tier == 2 ? (siteSpawned ? "Hold up the clerk (aim) or take him out to start the timer" : "Go to the store: " + (int)Ui.Dist2D(pl.Position, sitePos) + " m") : "Find and stop the transport (blip)");
                    else if (state == 2) lines.Add(tier == 2 ? "Register: " + (int)Math.Min(100, progress / regNeed * 100) + "%  (stay near the clerk)" : (tier == 4 ? (caseDown ? "Pick up the duffel bag (yellow blip) - walk right up to it" : "Take out the rich man (the driver); his bag drops") : (caseDown ? "Pick up the cash behind the truck (yellow blip)" : "Kill the guards - the cash drops behind the truck")));
                    else lines.Add("Find your contact (green blip, " + (int)Ui.Dist2D(pl.Position, dropPos) + " m) and press U.  Loot $" + loot);
                    lines.Add("Mask: " + (Bus.Masked ? "ON" : "off") + "   Crew power: " + Bus.CrewPower);
                }
                // The panel is drawn only when there is a line to show.
                if (lines.Count > 0) Ui.Right(e, 5, lines);
            }
            catch { }
        }

        /// <summary>
        /// Only repeats of the last message are skipped; a different error in between lets the
        /// first one be logged again.
        /// </summary>
        private void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Heists.log", s); }

        // ---------------- save ----------------
        private static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Heists.sav"); } }
        /// <summary>
        /// Writes three lines of key=value pairs, replacing the file; a failed write is ignored.
        /// </summary>
        private void Save()
        {
            try
            {
                File.WriteAllText(SavePath, "rep=" + rep + "\ndone=" + done + "\nstreet=" + street + "\n");
            }
            catch { }
        }
        /// <summary>
        /// Reads the lines by prefix and ignores any others. A line that fails to parse ends the
        /// loop, but values read before it stay set.
        /// </summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string ln in File.ReadAllLines(SavePath))
                {
                    if (ln.StartsWith("rep=")) rep = int.Parse(ln.Substring(4));
                    else if (ln.StartsWith("done=")) done = int.Parse(ln.Substring(5));
                    else if (ln.StartsWith("street=")) street = int.Parse(ln.Substring(7));
                }
            }
            catch { }
        }

        /// <summary>
        /// The same key opens and closes the menu.
        /// </summary>
        private static readonly Keys KeyMenu = Keys.F6;
    }
}
