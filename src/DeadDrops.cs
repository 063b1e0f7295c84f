using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
namespace GTA4Overhaul {
public class DeadDrops : Script {
    const Keys KeyDrop = Keys.I;
    /// <summary>
    /// PropSets and PropNames are indexed in parallel by Job.SetA and SetB, so both arrays must
    /// keep the same order and length.
    /// </summary>
    static readonly string[][] PropSets = { Props.Garbage, Props.Package, Props.Case, Props.Duffel };
    static readonly string[] PropNames = { "garbage bag", "cardboard box", "suitcase", "duffel bag" };
    /// <summary>
    /// Stage only reaches 2 for deliveries, so a pick-up always targets A.
    /// </summary>
    sealed class Job {
        public bool Delivery;      // false = pick-up of product, true = carry a package A -> B
        public int Drug, Qty, Pay;
        public int End;            // deadline (ticks)
        public Vector3 A, B;
        public string PlaceA, PlaceB;
        public Blip Blip;
        public GTA.Object Bag;     // prop placed at the current spot
        /// <summary>
        /// BagAt is the TickCount at spawn, and OnTick waits 2.5 s after it before checking whether
        /// the prop rests on ground.
        /// </summary>
        public int BagAt;
        /// <summary>
        /// Frozen makes that ground check run once per spawned prop. It goes back to false when a
        /// hovering prop is removed, so the respawned one is checked again.
        /// </summary>
        public bool Frozen;
        public int SetA, SetB;     // which bag style sits at A and at B
        // stage: 1 = go to A (collect), 2 = go to B (deliver)
        public int Stage = 1;
    }
    GTA.Object leftBehind;   // the delivered prop, left on the ground for a while
    /// <summary>
    /// leftBehindUntil is the TickCount after which the delivered prop is removed, set 25 s after
    /// the delivery.
    /// </summary>
    int leftBehindUntil;
    readonly System.Random rng = new System.Random();
    Job job;
    /// <summary>
    /// nextOffer is the earliest TickCount for a new offer. The constructor puts the first one 2 to
    /// 4 minutes out.
    /// </summary>
    int nextOffer;
    /// <summary>
    /// wasDead detects the moment of death, so the job is cleared once rather than on every tick
    /// while dead.
    /// </summary>
    bool wasDead;
    string lastErr;
    public DeadDrops() {
        Boot.Enter("DeadDrops");
        nextOffer = Environment.TickCount + rng.Next(120000, 240000);
        // OnTick runs about once a second, so deadlines and the freeze delay are checked with up
        // to a second of lag.
        Interval = 1000;
        Tick += OnTick;
        KeyDown += OnKeyDown;
        PerFrameDrawing += OnDraw;
        Bus.DropInfo = () => job == null ? null : (job.Delivery ? "package job, $" + job.Pay : "pick-up of " + job.Qty + "x " + Cfg.DrugName[job.Drug]);
        Bus.DropGang = GangTakeDrop;
        Boot.Done("DeadDrops");
    }
    /// <summary>
    /// Lets a gang finish the current job for a cut, and does nothing when there is no job. Failure
    /// costs 3 dealing reputation. Success pays or stashes the reduced amount. Both paths clear the
    /// job and push the next offer 3 minutes out.
    /// </summary>
    void GangTakeDrop(int cutPct, bool success) {
        if (job == null) return;
        if (!success) {
            Rep.Add("dealing", -3f, "your gang failed a drop");
            Phone.Send("DROP", "YOUR PEOPLE MESSED UP THE DROP. THE CLIENT IS FURIOUS.");
            Clear();
            nextOffer = Environment.TickCount + 180000;
            return;
        }
        if (job.Delivery) {
            // Integer math rounds down: Pay 500 with a 25% cut gives 500*75/100 = 375.
            int got = job.Pay * (100 - cutPct) / 100;
            Bus.Earn(Player, got, 4);
            Phone.Send("DROP", "YOUR PEOPLE DELIVERED THE PACKAGE. +$" + got + " (DIRTY, THEIR CUT " + cutPct + "%).");
        } else {
            // The floor of 1 keeps a big cut from zeroing the haul: Qty 5 with a 90% cut gives 0,
            // which is raised to 1.
            int qty = Math.Max(1, job.Qty * (100 - cutPct) / 100);
            int put = Bus.PutInBag(job.Drug, qty);
            if (put <= 0) {
                // If nothing fits in the bag, the cut quantity is sold at 60% of the market price,
                // or of the base price when no market hook is set. For example, 4 units at 100
                // give 240.
                int cash = (int)(qty * (Bus.MarketPrice != null ? Bus.MarketPrice(job.Drug) : Cfg.DrugBase[job.Drug]) * 0.6f);
                Bus.Earn(Player, cash, 4);
                Phone.Send("DROP", "YOUR PEOPLE SOLD THE PICK-UP FOR YOU (NO BAG WITH ROOM): +$" + cash + ".");
            } else Phone.Send("DROP", "YOUR PEOPLE BROUGHT " + put + "x " + Cfg.DrugName[job.Drug].ToUpper() + " TO YOUR BAG (THEIR CUT " + cutPct + "%).");
        }
        Rep.Add("dealing", 1f, "your gang did a drop");
        Clear();
        nextOffer = Environment.TickCount + 180000;
    }
    /// <summary>
    /// Only the second stage of a delivery uses B and SetB; every other case uses A and SetA.
    /// </summary>
    int CurSet(Job j) { return (j.Delivery && j.Stage == 2) ? j.SetB : j.SetA; }
    Vector3 Target(Job j) { return (j.Delivery && j.Stage == 2) ? j.B : j.A; }
    void Clear() {
        // The blip and prop are released before the reference is dropped, so none of them stays in
        // the world.
        if (job != null) { Util.DropBlip(ref job.Blip); Props.Drop(ref job.Bag); }
        job = null;
    }
    // Real, reachable places instead of a random point that can land in the sea,
    // in a building, or on someone's roof.
    bool PickSpot(Vector3 from, float minD, float maxD, out Vector3 pos, out string place) {
        // Collects named drop places and venue back alleys whose 2D distance from `from` is
        // strictly between minD and maxD and that lie in an open area. It shuffles them and
        // returns the first that snaps to a usable street spot. If none does, it falls back to
        // Util.PickSpots, and it returns false only when that also finds nothing.
        pos = Vector3.Zero; place = "a quiet corner";
        List<SpotPlace> places = new List<SpotPlace>();
        foreach (SpotPlace p in MapBlips.DropPlaces()) { float d = Ui.Dist2D(p.Pos, from); if (d > minD && d < maxD && Areas.Open(p.Pos)) places.Add(p); }
        // also back alleys behind the venues
        foreach (SpotPlace v in MapBlips.Venues()) { float d = Ui.Dist2D(v.Pos, from); if (d > minD && d < maxD && Areas.Open(v.Pos))
            places.Add(new SpotPlace { Pos = v.Pos, Heading = 0f, Name = "the alley behind " + v.Name }); }
        // A Fisher-Yates shuffle, so each candidate is equally likely to be tried first.
        for (int i = places.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); SpotPlace t = places[i]; places[i] = places[j]; places[j] = t; }
        foreach (SpotPlace p in places) {
            // Back alleys need a secluded spot; other places use the pavement snap.
            Vector3 spot = p.Name.StartsWith("the alley") ? Util.SecludedSpot(p.Pos) : Compat.Pavement(p.Pos);
            // If the snapped spot fails StreetOk, it searches 40 units around it for a street spot
            // and skips the place if that also fails.
            if (!Util.StreetOk(spot)) { Vector3 s2; if (!Util.StreetSpot(spot, 40f, out s2) || !Util.StreetOk(s2)) continue; spot = s2; }
            pos = spot; place = p.Name; return true;
        }
        List<Vector3> anyw = Util.PickSpots(from, rng, 1, minD, maxD, false);
        if (anyw.Count == 0) return false;
        pos = anyw[0]; place = "a quiet corner"; return true;
    }
    void Offer(Ped pl) {
        // A pick-up is offered only when a bag hook exists, the player has a bag, and the 55%
        // delivery roll misses, since pick-ups need the duffel.
        bool delivery = Bus.HasBag == null || !Bus.HasBag() || rng.NextDouble() < 0.55;
        // The deadlines are 10 minutes for deliveries and 7 for pick-ups, matching the texted
        // offers.
        Job j = new Job { Delivery = delivery, End = Environment.TickCount + (delivery ? 600000 : 420000),
                          SetA = rng.Next(PropSets.Length), SetB = rng.Next(PropSets.Length) };
        // When no spot is found it returns without setting job. The caller still moves nextOffer
        // on, so a later tick tries again.
        if (!PickSpot(pl.Position, 120f, 800f, out j.A, out j.PlaceA)) return;
        if (delivery) {
            if (!PickSpot(j.A, 300f, 1000f, out j.B, out j.PlaceB)) return;
            // Random.Next excludes its upper bound, so the drug index is 0 to 5 and the quantity
            // is 4 to 12.
            j.Drug = rng.Next(6); j.Qty = rng.Next(4, 13);
            int price = Bus.MarketPrice != null ? Bus.MarketPrice(j.Drug) : Cfg.DrugBase[j.Drug];
            // With price 100, quantity 10 and A and B 500 apart, pay is 1300 + 750 = 2050.
            j.Pay = (int)(price * j.Qty * 1.3f) + (int)(Ui.Dist2D(j.A, j.B) * 1.5f);
            Phone.Send("DROP", "1) Pick up a package from the " + PropNames[j.SetA] + " at " + j.PlaceA + ". 2) Leave it in the " + PropNames[j.SetB] + " at " + j.PlaceB + ". $" + j.Pay + " when it's down. 10 minutes. Press I at each spot.");
        } else {
            // Pick-up quantity is 5 to 12.
            j.Drug = rng.Next(6); j.Qty = rng.Next(5, 13);
            Phone.Send("PICKUP", j.Qty + "x " + Cfg.DrugName[j.Drug] + " is in a " + PropNames[j.SetA] + " at " + j.PlaceA + ". Take it (needs your duffel bag). 7 minutes. Press I next to it.");
        }
        job = j;
        MarkTarget(pl); // a drop job is easiest to navigate as a GPS route
    }
    /// <summary>
    /// Replaces the blip for the current stage and drops the old prop. OnTick spawns the new prop
    /// once the player comes near. It is called on offer and again after the package is collected.
    /// </summary>
    void MarkTarget(Ped pl) {
        Util.DropBlip(ref job.Blip);
        Props.Drop(ref job.Bag);
        Vector3 t = Target(job);
        // A GPS route needs a real map blip - place it first, then make it a route to the spot.
        try { job.Blip = Blip.AddBlip(t); } catch { job.Blip = null; }
        if (job.Blip != null) {
            try { job.Blip.Color = (job.Delivery && job.Stage == 2) ? BlipColor.Yellow : BlipColor.Cyan; } catch { }
            Util.NameBlip(job.Blip, !job.Delivery ? "Drug pick-up" : (job.Stage == 1 ? "Package pick-up" : "Package drop"));
            try { job.Blip.Scale = 1.3f; } catch { }
            try { job.Blip.RouteActive = true; } catch { }
        } else Game.DisplayText("The spot could not be marked on the map - it is " + (int)Ui.Dist2D(pl.Position, t) + " m away.", 6000);
        Game.DisplayText((!job.Delivery ? "DRUG PICK-UP" : (job.Stage == 1 ? "PACKAGE PICK-UP" : "PACKAGE DROP")) + " marked on your map (GPS route).", 5000);
    }
    void OnTick(object sender, EventArgs e) {
        Crumb.Set("T:DeadDrops");
        try {
        Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
        bool dead = Compat.Dead(pl);
        // The job is cleared only on the transition into death.
        if (dead && !wasDead) Clear();
        wasDead = dead;
        if (dead) return;
        int now = Environment.TickCount;
        if (leftBehind != null && now > leftBehindUntil) Props.Drop(ref leftBehind);
        // A prop is spawned whenever the player is within 60 m and none exists. This also respawns
        // one that was removed for hovering.
        if (job != null && job.Bag == null && Ui.Dist2D(pl.Position, Target(job)) < 60f) {
            Vector3 t = Target(job);
            // Do NOT drop the prop at the player's height: place it just above the ground
            // under the marker.
            float tz = Util.GroundZ(t, pl.Position.Z);
            // The prop spawns 0.25 above the ground under the target and settles before the freeze
            // check.
            job.Bag = Props.Spawn(PropSets[CurSet(job)], new Vector3(t.X, t.Y, tz + 0.25f));
            job.BagAt = Environment.TickCount;
        }
        if (job != null && job.Bag != null && !job.Frozen && (now - job.BagAt) > 2500) {
            job.Frozen = true;
            try {
                Vector3 gp = job.Bag.Position;
                // Ground is probed from 1 below the prop. A prop more than 1.2 above that is
                // removed, and Frozen is reset so a new one is spawned and checked.
                float gz = Util.GroundZ(gp, gp.Z - 1f);
                // only freeze if there's ground under it - a drop spot on a ledge must not
                // become a hovering target
                if (gp.Z - gz > 1.2f) { Props.Drop(ref job.Bag); job.Frozen = false; }
                else job.Bag.FreezePosition = true;
            } catch { }
        }
        // Only a delivery whose package was already taken costs reputation on timeout.
        if (job != null && now > job.End) {
            if (job.Delivery && job.Stage == 2) {
                Rep.Add("dealing", -3f, "kept a package");
                Phone.Send("DROP", "THE CLIENT IS FURIOUS: YOU TOOK THE PACKAGE AND NEVER DELIVERED IT. DEALING REPUTATION -3.");
            } else Phone.Send("DROP", "Too late - they found somebody else.");
            Clear();
            nextOffer = now + 180000;
        }
        // nextOffer advances even if Offer found no spot, so failed offers are retried on the
        // normal 4 to 7 minute cadence.
        if (job == null && now >= nextOffer && Ui.Owner == null && Player.WantedLevel == 0 && Director.May("Drops", false)) {
            Offer(pl);
            nextOffer = now + rng.Next(240000, 420000);
        }
        } catch (Exception ex) { LogOnce(ex.ToString()); }
    }
    void OnKeyDown(object sender, GTA.KeyEventArgs e) {
        try {
        // The key is ignored while another UI owns input or when no job is active.
        if (e.Key != KeyDrop || Ui.Owner != null || job == null) return;
        Ped pl = Player.Character; if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
        bool veh = false; try { veh = pl.isInVehicle(); } catch { }
        if (veh) { Ui.Msg("Get out of the car first."); return; }
        // the bag may have jolted off the marker - the "spot" is where it actually is
        Vector3 spot = Target(job);
        // The prop's real position is preferred because it may have been knocked off the marker.
        try { if (job.Bag != null && job.Bag.Exists()) spot = job.Bag.Position; } catch { }
        // The 4.5 m radius matches the distance at which OnDraw shows "Press I".
        if (Ui.Dist2D(pl.Position, spot) > 4.5f) { Ui.Msg("Walk up to the " + PropNames[CurSet(job)] + " first (" + (int)Ui.Dist2D(pl.Position, spot) + " m)."); return; }
        if (!job.Delivery) {
            // The pick-up only completes when PutInBag stores something; otherwise the job stays
            // open.
            int put = Bus.PutInBag(job.Drug, job.Qty);
            if (put <= 0) { Ui.Msg("You need your duffel bag (with room) to take it."); return; }
            Anim.PickUp(pl);
            Phone.Send("PICKUP", "Collected " + put + "x " + Cfg.DrugName[job.Drug] + " from the " + PropNames[job.SetA] + ".");
            Clear();
        } else {
            if (job.Stage == 1) {
                Anim.PickUp(pl);
                // Collecting the package moves the job to stage 2 and re-marks the map. The early
                // return skips the heat and illegal-act hooks, so only finished jobs trigger them.
                job.Stage = 2;
                Phone.Send("DROP", "Package secured (" + job.Qty + "x " + Cfg.DrugName[job.Drug] + "). Now take it to the " + PropNames[job.SetB] + " at " + job.PlaceB + ".");
                MarkTarget(pl);
                return;
            }
            Anim.PutDown(pl);
            // The delivered prop stays on the ground for a while; OnTick removes it later.
            Props.Drop(ref leftBehind);
            leftBehind = job.Bag;
            job.Bag = null;
            leftBehindUntil = Environment.TickCount + 25000;
            Bus.Earn(Player, job.Pay, 4);
            Rep.Add("dealing", 1f, "package delivered");
            if (Bus.TrustHit != null) Bus.TrustHit(2f, "a drop job");
            Phone.Send("DROP", "Package down. +$" + job.Pay + " (dirty).");
            Clear();
        }
        // Heat and illegal-act hooks fire after each completed pick-up or delivery.
        if (Bus.DealHeat != null) Bus.DealHeat(0.12f);
        if (Bus.IllegalAct != null) Bus.IllegalAct();
        } catch (Exception ex) { LogOnce(ex.ToString()); }
    }
    void OnDraw(object sender, GraphicsEventArgs e) {
        Crumb.Set("D:DeadDrops");
        try {
        if (job == null) return;
        Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
        List<string> lines = new List<string>();
        Vector3 t = Target(job);
        lines.Add(!job.Delivery ? ("PICK-UP: " + job.Qty + "x " + Cfg.DrugName[job.Drug]) : job.Stage == 1 ? "1/2 FETCH THE PACKAGE" : "2/2 LEAVE THE PACKAGE");
        lines.Add(char.ToUpper(PropNames[CurSet(job)][0]) + PropNames[CurSet(job)].Substring(1) + " at " + (job.Delivery && job.Stage == 2 ? job.PlaceB : job.PlaceA));
        // The remaining time is clamped at 0, and 125 s displays as "2:05".
        int rem = Math.Max(0, (job.End - Environment.TickCount) / 1000);
        lines.Add((int)Ui.Dist2D(pl.Position, t) + " m   " + (rem / 60) + ":" + (rem % 60).ToString("00") + (job.Delivery ? "   $" + job.Pay : ""));
        if (Ui.Dist2D(pl.Position, t) <= 4.5f) lines.Add("Press I");
        Ui.Right(e, 13, lines);
        } catch { }
    }
    /// <summary>
    /// Only consecutive duplicate errors are suppressed, so alternating errors are all logged.
    /// </summary>
    void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4DeadDrops.log", s); }
}
}
