using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GTA;

namespace GTA4Overhaul
{
  public class Hitman : Script
  {
    private static readonly System.Windows.Forms.Keys KeyCall = System.Windows.Forms.Keys.F11;

    // Dialling a number that ends in these digits reaches the handler, just
    // like pressing the call key.
    private const string PhoneDigits = "5550100";

    // A contract: find a target, with or without bodyguards, and kill him the
    // way the client wants for a bonus.
    private static readonly string[] TargetModels = { "M_M_BUSINESS_02", "M_M_BUSINESS_03" };
    private static readonly string[] TargetNames = { "The accountant", "The banker", "The informant", "The dockmaster", "The lawyer", "The fixer" };
    private static readonly string[] PrefText =
    {
      "no preference",
      "wants it close and personal (blade or bare hands)",
      "wants it to look like an accident",
      "wants it from a distance (sniper)",
      "wants a statement (explosion)",
      "wants a drive-by (shoot him from a moving car)",
      "wants him to crash"
    };
    private static readonly string[] PrefShort = { "none", "close & personal", "looks like an accident", "from a distance", "a statement (boom)", "drive-by", "make him crash" };

    // A mobile target drives his own car; damage to that car tips him off.
    private bool mobile, bike, route, wander, escort, prisoner;
    private GTA.Vehicle tCar;
    private List<GTA.Vehicle> escortCars = new List<GTA.Vehicle>();
    private List<GTA.Ped> escortCops = new List<GTA.Ped>();
    private int nextRoam;
    private int carStartHealth;

    // A target on foot stands around, strolls, wanders or is on the phone.
    private int idleKind;
    private GTA.Object bench;
    private int nextWalk;

    private readonly Random rng = new Random();

    private int rep, done;
    private int nextJob;            // tick when a new phone contract may be placed
    private int nextCallAllowed;    // debounce for the phone-call key
    private bool active, spawned, fled, guardsAlerted, killed, everWanted, gunfire, wasDead, sniperKill;
    private int startReports, pref;
    private int lastTick;           // for pause detection
    private bool aware;             // target has been tipped off / reached the area
    private float weaponSeen;       // how long you've been seen holding a weapon near him
    private string method = "gun", targetName = "";
    private GTA.Vehicle lastCar;    // last car you were in: for the car-bomb check
    private GTA.Vector3 targetPos;
    private GTA.Ped target;
    private List<Npc> guards = new List<Npc>();
    private GTA.Blip areaBlip, targetBlip;
    private int endTime, killTime;
    private int tier, guardCount;   // how tough the target is right now
    private string lastErr;         // log each distinct error once, not every tick

    public Hitman()
    {
      Boot.Enter("Hitman");
      Interval = 500;               // cheap: the hitman does not need 30+ ticks a second
      Load();
      Tick += OnTick;
      KeyDown += OnKeyDown;
      PerFrameDrawing += OnDraw;
      PhoneNumberDialed += OnPhone;
      Bus.HitInfo = delegate
      {
        if (!active || killed || (spawned && (!Compat.Ok(target) || Compat.Dead(target)))) return null;
        return targetName + " ($" + BaseReward() + ")" + (spawned ? "" : " - not seen yet");
      };
      // Your gang takes the job: you get the pay less their cut, or lose
      // reputation when they fail.
      Bus.HitGang = delegate(int cutPct, bool success)
      {
        if (!active) return;
        if (success)
        {
          int pay = BaseReward() * (100 - cutPct) / 100;
          Bus.Earn(Player, pay, 2);
          rep++; done++; Save();
          Ui.Msg("Your gang took care of " + targetName + ": +$" + pay + " (their cut " + cutPct + "%).");
          Settle();
        }
        else
        {
          Rep.Add("hit", -2f, "your gang failed a hit");
          Cancel("Your gang failed the hit on " + targetName + ". Contract lost.");
        }
      };
      Bus.HitSniper = SniperStrike;
      Bus.HitPed = delegate
      {
        return active && !killed && Compat.Ok(target) && !Compat.Dead(target) ? target : null;
      };
      Boot.Done("Hitman");
    }

    /// <summary>
    /// Example: tier 2 with two guards gives 1500 + 1600 + 600 = 3700, times 1.5 for an escort
    /// gives 5550, then scaled by the reputation multiplier. The guard term counts guards actually
    /// spawned, so before the target spawns it reads zero.
    /// </summary>
    private int BaseReward() { return (int)((1500 + 800 * tier + 300 * guards.Count) * (escort ? 1.5f : 1f) * Rep.HitPayMul()); }

    // The sniper strikes the target. Where he has not been found yet, the
    // contract is paid at once; otherwise he is killed here and paid on the tick.
    private void SniperStrike()
    {
      if (!active || killed) return;
      if (!spawned || !Compat.Ok(target))
      {
        // A kill before the target spawns pays at least the sniper service's fixed price.
        int pay = Math.Max(BaseReward(), ServiceRules.SniperHit);
        Bus.Earn(Player, pay, 2);
        rep++; done++; Save();
        Ui.Msg("Your sniper took out " + targetName + " where he was: +$" + pay + " (plain contract pay).");
        Settle();
        return;
      }
      if (Compat.Dead(target)) return;
      sniperKill = true;
      Util.BloodKill(target);
    }

    // The number something just dialled: a number ending in the handler's
    // digits calls him, any other number is ignored.
    private void OnPhone(object sender, PhoneDialEventArgs e)
    {
      try
      {
        string digits = "";
        // Only digits are compared, so spacing or dashes in the dialled number do not matter.
        foreach (char c in e.PhoneNumber) if (char.IsDigit(c)) digits += c;
        if (digits.EndsWith(PhoneDigits)) Call();
      }
      catch (Exception ex) { LogOnce(ex.ToString()); }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        // The key is ignored while another menu owns the screen.
        if (e.Key != KeyCall || Ui.Owner != null) return;
        if (active) Abandon("Contract cancelled.");
        else Call();
      }
      catch (Exception ex) { LogOnce(ex.ToString()); }
    }

    private void Call()
    {
      int now = Environment.TickCount;
      if (now < nextCallAllowed) return;
      // The three-second debounce is set before the checks, so a refused call also blocks retries.
      nextCallAllowed = now + 3000;

      Ped pl = Player.Character;
      if (!Compat.Ok(pl) || Compat.Dead(pl)) return;

      if (active)
      {
        Ui.Msg("Handler: You already have a job. Finish it.");
        return;
      }
      if (now < nextJob)
      {
        Ui.Msg("Handler: Nothing right now. Call back in a minute.");
        return;
      }
      StartJob(pl, now);
    }

    private Vector3 PickTargetSite(Ped pl)
    {
      var spots = new List<SpotPlace>();
      // Venues and stores are marked on the map at known doors.
      foreach (SpotPlace v in MapBlips.Venues())
      {
        float d2 = Ui.Dist2D(v.Pos, pl.Position);
        if (d2 > 250f && d2 < 1200f && Areas.Open(v.Pos)) spots.Add(v);
      }
      foreach (SpotPlace s in MapBlips.Stores())
      {
        float d2 = Ui.Dist2D(s.Pos, pl.Position);
        if (d2 > 250f && d2 < 1200f && Areas.Open(s.Pos)
            && !Spots.IsClosedOutlet(s) && s.Name != "Underground gun shop") spots.Add(s);
      }
      // Fisher-Yates shuffle from the end: each candidate site is equally likely to be tried
      // first, so repeated calls from the same spot do not always offer the same venue.
      for (int i = spots.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = spots[i]; spots[i] = spots[j]; spots[j] = t; }
      foreach (SpotPlace p in spots)
      {
        Vector3 sp;
        if (Util.StreetSpot(p.Pos, 40f, out sp) && Util.StreetOk(sp) && Areas.Open(sp)) return sp;
      }

      List<Vector3> alt = Util.PickSpots(pl.Position, rng, 1, 300f, 520f, false);
      return alt.Count > 0 ? alt[0] : Util.RoadSpot(pl.Position, rng, 300f, 520f);
    }

    private void StartJob(Ped pl, int now)
    {
      sniperKill = false;
      // Tier climbs one step every two finished contracts and stops at 4. Guards: tier 0 none, 1
      // gives 1, 2 and 3 give 2, 4 gives 3.
      tier = Math.Min(4, rep / 2);                       // reputation makes hits harder
      guardCount = tier == 0 ? 0 : Math.Min(3, 1 + tier / 2);
      targetName = TargetNames[rng.Next(TargetNames.Length)];

      targetPos = PickTargetSite(pl);
      // Never put a target where streaming has nothing to stand on, or in a
      // place the map already says is closed. Re-pick a couple of times.
      for (int a = 0; a < 14 && (!Areas.Open(targetPos) || !Util.StreetOk(targetPos)); a++) targetPos = PickTargetSite(pl);
      if (!Areas.Open(targetPos))
      {
        Ui.Msg("Handler: Nothing for you in the parts of the city you can reach. Try again later.");
        nextJob = now + 60000;
        return;
      }
      spawned = fled = guardsAlerted = killed = everWanted = gunfire = false;
      startReports = Bus.ReportCount;
      aware = false; weaponSeen = 0; method = "gun"; lastTick = now; lastCar = null;
      mobile = tier >= 1 && rng.NextDouble() < 0.40;   // harder work: some targets drive around
      bike = mobile && rng.NextDouble() < 0.35;        // ... and some of those on a bike
      escort = rng.NextDouble() < 0.10;
      prisoner = escort && rng.NextDouble() < 0.50;
      // An escort always drives, never on a bike, and the police officers replace the bodyguards.
      if (escort) { mobile = true; bike = false; guardCount = 0; }   // a unit does the protection
      // A mobile target is driving; everything else is a pedestrian. Some are
      // standing around, some are strolling between places, some are on the phone.
      idleKind = 0;
      if (!mobile)
      {
        int r = rng.Next(100);
        // Tier 0 targets never stroll or wander. Idle kind 3 (bench) is never drawn here.
        if (tier == 0) idleKind = r < 60 ? 0 : 4;      // alone or on the phone
        else idleKind = r < 20 ? 0 : r < 45 ? 1 : r < 70 ? 2 : 4;
      }
      route = idleKind == 1;
      wander = idleKind == 2;
      if (bike) guardCount = 0;
      route = idleKind == 1;
      wander = idleKind == 2;
      // A mobile target's client wish is never 1 or 2, since close kills and falls on a driver are
      // rewritten by MobileMethod.
      if (mobile) { int[] ways = { 0, 0, 3, 4, 5, 6 }; pref = ways[rng.Next(ways.Length)]; }  // mobile target: road deaths and killing from a car stay on
      else pref = rng.Next(100) < 45 ? 0 : rng.Next(1, 5);
      target = null;
      endTime = now + 720000;   // 12 minutes
      active = true;

      try
      {
        areaBlip = Blip.AddBlip(targetPos);
        if (areaBlip != null) { areaBlip.Color = BlipColor.Red; Util.NameBlip(areaBlip, "Contract area"); }
      }
      catch { }

      Phone.Send("CONTRACT", targetName + " - " + (guardCount > 0 ? guardCount + " bodyguard(s). " : "") + "Client " + PrefText[pref] + ". 12 min.");
      Ui.Msg("Handler: " + targetName + " needs to disappear. " + (mobile ? "He is driving around town - find his car. " : "") + (guardCount > 0 ? "He has " + guardCount + " bodyguard(s). " : "") + "Client " + PrefText[pref] + ". 12 minutes.");
    }

    private void Abandon(string msg)
    {
      // Read before Cancel clears active: only a contract whose target was already in the world
      // costs reputation and the long cooldown.
      bool failing = spawned && active;
      Cancel(msg);
      // Walking away costs hit reputation, and you have to wait out the
      // cooldown before you get another job: no free re-rolls.
      if (failing)
      {
        Rep.Add("hit", -2f, "walked away from a contract");
        // This three-minute wait overrides the 30 seconds Cancel just set.
        nextJob = Environment.TickCount + 180000;
        Ui.Msg("Handler: I do not like being left hanging. Hit reputation " + -2 + ", and I need a few minutes before I call you again.");
      }
    }

    private void Cancel(string msg)
    {
      active = false;
      Util.DropBlip(ref areaBlip);
      Util.DropBlip(ref targetBlip);
      foreach (Npc n in guards) { Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P); if (Compat.Ok(n.P)) { try { n.P.NoLongerNeeded(); } catch { } } }
      guards.Clear();
      Bus.RemoveSpecial(target);
      if (Compat.Ok(target)) { try { target.NoLongerNeeded(); } catch { } }
      if (Compat.Ok(tCar)) { try { tCar.NoLongerNeeded(); } catch { } }
      tCar = null; mobile = false; bike = false; route = false; wander = false; idleKind = 0;
      DropEscort();
      RemoveBench();
      target = null;
      // A plain cancel waits 30 s for the next job; a settled one waits a minute.
      nextJob = Environment.TickCount + 30000;
      Ui.Msg(msg);
    }

    // The contract is settled: clean up quietly and wait a minute for the next one.
    private void Settle()
    {
      active = false;
      Util.DropBlip(ref areaBlip);
      Util.DropBlip(ref targetBlip);
      foreach (Npc n in guards) { Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P); if (Compat.Ok(n.P)) { try { n.P.NoLongerNeeded(); } catch { } } }
      guards.Clear();
      Bus.RemoveSpecial(target);
      // The target himself is released here, as in Cancel; the bench and escort go either
      // way.
      if (Compat.Ok(target)) { try { target.NoLongerNeeded(); } catch { } }
      if (Compat.Ok(tCar)) { try { tCar.NoLongerNeeded(); } catch { } }
      tCar = null; mobile = false; bike = false; route = false; wander = false; idleKind = 0;
      DropEscort();
      RemoveBench();
      target = null;
      nextJob = Environment.TickCount + 60000;
    }

    private void OnTick(object sender, EventArgs e)
    {
      Crumb.Set("T:Hitman");
      try
      {
        Ped pl = Player.Character;
        if (!Compat.Ok(pl)) return;
        bool dead = Compat.Dead(pl);
        // wasDead stops the cancel firing on every tick while the player stays dead; it is also
        // updated while no contract is active.
        if (dead && !wasDead && active)
        {
          wasDead = true;
          Cancel("Handler: You're out of the picture. Contract cancelled.");
          return;
        }
        wasDead = dead;
        if (!active || dead) return;

        // Pause detection: a long gap between ticks counts as at most two seconds.
        int now = Environment.TickCount;
        // TickCount is compared by subtraction, so the gap stays right across wrap-around; the
        // two-second cap keeps a pause or menu from filling weaponSeen in one tick.
        float dt = Math.Min(2f, (now - lastTick) / 1000f);
        lastTick = now;

        try { if (pl.isInVehicle()) lastCar = pl.CurrentVehicle; } catch { }
        if (Player.WantedLevel > 0) everWanted = true;
        if (now > endTime) { Abandon("Handler: Too slow. The target's gone."); return; }

        if (!spawned)
        {
          // The target is only created once the player is within 120 m of the area, so nothing is
          // streamed in while he is far off.
          if (Ui.Dist2D(pl.Position, targetPos) < 120f) SpawnTarget(pl);
          return;
        }

        // Firing near where he is, you'll be heard by the people involved.
        if (Bus.Shooting() && Ui.Dist(pl.Position, targetPos) < Bus.HearCops) gunfire = true;

        // The sniper's shot killed him: the job pays the base reward, no bonuses.
        if (sniperKill && !killed && Compat.Ok(target) && Compat.Dead(target))
        {
          sniperKill = false;
          int pay = BaseReward();
          Bus.Earn(Player, pay, 2);
          rep++; done++; Save();
          Ui.Msg("The sniper took " + targetName + " out: +$" + pay + " (no bonuses).");
          Settle();
          return;
        }

        if (!killed)
        {
          if (!Compat.Ok(target)) { Abandon("Handler: The target slipped away. Job failed."); return; }
          float d = Ui.Dist(pl.Position, target.Position);

          if (Compat.Dead(target))
          {
            // A strike by another service is settled there, not here.
            if (Bus.StrikeTargets.Contains(target)) return;
            bool byCar = false;
            // lastCar covers kills made with a car the player has just left, such as a rigged or
            // pushed vehicle.
            try { byCar = Compat.Ok(lastCar) && target.HasBeenDamagedBy(lastCar); } catch { }
            if (Compat.DamagedBy(target, pl) || byCar)
            {
              killed = true; killTime = now;
              method = KillMethod(target, byCar, d);
              if (mobile) method = MobileMethod(method, pl);
              Util.DropBlip(ref targetBlip);
              // Bodyguards near him who saw you do that come at you.
              foreach (Npc n in guards)
                if (Compat.Ok(n.P) && !Compat.Dead(n.P) && Ui.Dist(n.P.Position, target.Position) < 25f
                    && (Compat.Spotted(n.P, pl) || Ui.Dist(n.P.Position, pl.Position) < 12f)) Util.Fight(n.P, pl);
              Ui.Msg("Handler: Good. Get out of there - stay clean for ten seconds.");
            }
            else
            {
              Cancel("Handler: Somebody else did the job. No pay.");
            }
            return;
          }

          // What tips him off: being shot at, gunfire nearby, or seeing you
          // with a weapon out near him for a while.
          bool hasWeapon = Compat.Armed(pl);
          bool weaponOut = hasWeapon && (Compat.Targetting(Player) || Bus.Shooting() || Bus.WeaponOut);
          // Within 8 m he notices you even without a line of sight.
          bool near = d < 30f && (Compat.Spotted(target, pl) || d < 8f);
          if (!aware)
          {
            // Weapon exposure decays at the same rate it builds, so brief glimpses do not add up
            // over time; 1.2 s in all tips him off.
            if (weaponOut && near) weaponSeen += dt; else weaponSeen = Math.Max(0f, weaponSeen - dt);
            bool shot = Compat.DamagedBy(target, pl);
            foreach (Npc g in guards) if (Compat.Ok(g.P) && Compat.DamagedBy(g.P, pl)) shot = true;
            bool gunfire2 = Bus.Shooting() && d < Bus.HearCivs;
            if (weaponSeen >= 1.2f || gunfire2 || shot) aware = true;
          }

          // What this man is doing while he is unaware; his bodyguards follow him.
          if (wander && !aware && now >= nextWalk)
          {
            nextWalk = now + 25000;
            Compat.Wander(target);
            foreach (Npc n in guards) if (Compat.Ok(n.P)) { try { n.P.Task.GoTo(target); } catch { } }
          }
          if (route && !aware && now >= nextWalk)
          {
            nextWalk = now + 35000;
            try { target.Task.GoTo(Compat.Pavement(Ui.Around(target.Position, rng, 40f, 120f))); } catch { }
            foreach (Npc n in guards) if (Compat.Ok(n.P)) { try { n.P.Task.GoTo(target); } catch { } }
          }

          // A moving target reacts to the car, not to you.
          if (mobile && !aware && Compat.Ok(tCar))
          {
            int h = carStartHealth;
            try { h = tCar.Health; } catch { }
            // Over 120 points of damage to his car alerts a driver, measured from the health read
            // when it spawned.
            if (h < carStartHealth - 120) aware = true;
            if (now >= nextRoam)
            {
              nextRoam = now + 80000;
              try { target.Task.DriveTo(tCar, Util.RoadSpot(target.Position, rng, 600f, 1200f), 28f, true, false); } catch { }
            }
          }

          if (aware && !fled)
          {
            fled = true;
            if (mobile && Compat.Ok(tCar))
            {
              try { target.Task.DriveTo(tCar, Util.RoadSpot(target.Position, rng, 900f, 1500f), bike ? 90f : 75f, false, false); } catch { }
            }
            else Util.Flee(target, pl);
          }
          if (aware && !guardsAlerted)
          {
            guardsAlerted = true;
            foreach (Npc n in guards) if (Compat.Ok(n.P)) Util.Fight(n.P, pl);
          }
          // Losing him is judged by distance alone: 1500 m for a driver, 700 m on foot.
          if (d > (mobile ? 1500f : 700f))
          {
            Abandon("Handler: You lost the target. Job failed.");
          }
        }
        else
        {
          // Ten seconds after the kill, the contract pays out.
          if (now - killTime > 10000) Pay();
        }
      }
      catch (Exception ex) { LogOnce(ex.ToString()); }
    }

    // How the manner of death reads to the client.
    private string KillMethod(Ped t, bool byCar, float dist)
    {
      try
      {
        // Checks run in order and the first match wins, so a target both shot and run over counts
        // as "vehicle".
        if (byCar || t.HasBeenDamagedBy(Weapon.Misc_RunOverByCar) || t.HasBeenDamagedBy(Weapon.Misc_RammedByCar)) return "vehicle";
        if (t.HasBeenDamagedBy(Weapon.Misc_Fall)) return "fall";
        if (t.HasBeenDamagedBy(Weapon.Misc_Explosion) || t.HasBeenDamagedBy(Weapon.Thrown_Grenade) || t.HasBeenDamagedBy(Weapon.Thrown_Molotov) || t.HasBeenDamagedBy(Weapon.Misc_Rocket)) return "explosion";
        if (t.HasBeenDamagedBy(Weapon.Melee_Knife)) return "blade";
        if (t.HasBeenDamagedBy(Weapon.Melee_BaseballBat) || t.HasBeenDamagedBy(Weapon.Melee_PoolCue) || t.HasBeenDamagedBy(Weapon.Unarmed)) return "melee";
        // A sniper hit only counts as a long shot beyond 60 m; closer it reads as a plain gun
        // kill.
        if (dist > 60f && (t.HasBeenDamagedBy(Weapon.SniperRifle_Basic) || t.HasBeenDamagedBy(Weapon.SniperRifle_M40A1))) return "long shot";
      }
      catch { }
      return "gun";
    }

    // A kill on a mobile target is read in terms of his car.
    private string MobileMethod(string m, Ped pl)
    {
      bool inCar = false;
      try { inCar = pl.isInVehicle(); } catch { }
      // A wrecked car makes any kill a car bomb, ahead of the method found on the body.
      if (Compat.Ok(tCar) && Compat.CarWrecked(tCar)) return "car bomb";
      else if (m == "explosion") return "car bomb";
      else if (m == "vehicle" || m == "fall") return "crash";
      else if (m == "blade" || m == "melee") return "gun";        // close kills on a driver count as a plain kill
      else if (m == "gun" && inCar) return "drive-by";
      else return m;
    }

    private void Pay()
    {
      int pay = BaseReward();
      int bonus = pay;
      string why = "";
      int gotPct = 0;
      string matchWhy = null;
      bool matched = false;

      switch (method)
      {
        case "blade": gotPct = 30; matchWhy = "close and personal"; matched = pref == 1; break;
        case "melee": gotPct = 20; matchWhy = "hands-on"; matched = pref == 1; break;
        case "vehicle": gotPct = gunfire ? 25 : 45; matchWhy = gunfire ? "hit and run" : "looks like an accident"; matched = pref == 2; break;
        case "fall": gotPct = 45; matchWhy = "looks like an accident"; matched = pref == 2; break;
        case "explosion": gotPct = 25; matchWhy = "big bang"; matched = pref == 4; break;
        case "long shot": gotPct = 25; matchWhy = "long shot"; matched = pref == 3; break;
        case "car bomb": gotPct = 40; matchWhy = "car bomb"; matched = pref == 4; break;
        case "crash": gotPct = 35; matchWhy = "forced crash"; matched = pref == 6; break;
        case "drive-by": gotPct = 30; matchWhy = "drive-by"; matched = pref == 5; break;
      }
      // Every bonus percentage is taken from the base reward, so method, match and unseen bonuses
      // add up rather than compound. Example: base 1500, blade matching pref 1, unaware: 1500 +
      // 450 + 750 + 300 = 3000.
      if (gotPct > 0) { pay += bonus * gotPct / 100; why += " " + matchWhy + " +" + gotPct + "%"; }
      if (matched) { pay += bonus / 2; why += " as the client wanted +50%"; }
      if (!aware) { pay += bonus / 5; why += " he never saw it coming +20%"; }
      // The clean and silent bonuses are taken from the running total, so they compound on
      // everything before them. Example: 3000 clean becomes 4500, then silent adds 900 for 5400.
      if (!everWanted && Bus.ReportCount == startReports) { pay += pay / 2; why += " clean +50%"; }
      if (!gunfire) { pay += pay / 5; why += " silent +20%"; }

      Bus.Earn(Player, pay, 2);
      // A finished contract raises hit reputation, more for an escorted target.
      Rep.Add("hit", escort ? 4f : 2f, "contract done");
      if (Bus.TrustHit != null) Bus.TrustHit(4f, "a hit");
      rep++; done++; Save();
      Ui.Msg("Contract complete: +$" + pay + why + ". Reputation " + rep + ".");
      Settle();
    }

    private void DropEscort()
    {
      foreach (Ped cop in escortCops) { Bus.RemoveSpecial(cop); if (Compat.Ok(cop)) { try { cop.NoLongerNeeded(); } catch { } } }
      foreach (Vehicle c in escortCars) if (Compat.Ok(c)) { try { c.NoLongerNeeded(); } catch { } }
      escortCops.Clear(); escortCars.Clear();
      escort = false; prisoner = false;
    }

    private bool SpawnEscortCar(Vector3 at, float heading, Vector3 dest)
    {
      Vehicle car = null;
      try { car = Util.MakeCar(new Model(rng.Next(2) == 0 ? "police" : "police2"), at); } catch { }
      if (!Compat.Ok(car)) { car = null; try { car = Util.MakeCar(new Model("police"), at); } catch { } }
      if (!Compat.Ok(car)) return false;
      try { car.Heading = heading; } catch { }
      string[] mods = { "M_Y_COP", "M_M_FATCOP_01" };
      VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront };
      Ped drv = null;
      for (int i = 0; i < 2; i++)
      {
        Ped cop = Compat.Spawn(mods, at, rng);
        if (cop == null) continue;
        Compat.Arm(cop);
        if (!Util.Warp(cop, car, seats[i])) { try { cop.Delete(); } catch { } continue; }
        escortCops.Add(cop);
        if (drv == null) drv = cop;
      }
      if (drv == null) { try { car.Delete(); } catch { } return false; }
      escortCars.Add(car);
      try { drv.Task.DriveTo(car, dest, 22f, true, false); } catch { }
      return true;
    }

    // The VIP, or the prisoner, with a cruiser ahead and one behind. Killing
    // the escort costs you; the job pays more.
    private bool SpawnEscort(Ped pl)
    {
      Vector3 at = World.GetNextPositionOnStreet(targetPos);
      string[] carN = { "fib1", "fib", "fbi", "fbi2", "premier" };
      Vehicle car = null;
      int start = rng.Next(carN.Length);
      for (int i = 0; i < carN.Length && car == null; i++)
      {
        try { car = Util.MakeCar(new Model(carN[(start + i) % carN.Length]), at); } catch { }
        if (!Compat.Ok(car)) car = null;
      }
      if (car == null) return false;
      // Main target and a driver in it.
      Ped t = Compat.Spawn(TargetModels, at, rng);
      if (t == null) t = Compat.Spawn(Cfg.GangModels, at, rng);
      if (t == null) { try { car.Delete(); } catch { } return false; }
      Util.Warp(t, car, prisoner ? VehicleSeat.LeftRear : VehicleSeat.RightRear);
      Ped driver = Compat.Spawn(prisoner ? new[] { "M_Y_COP" } : TargetModels, at, rng);
      if (driver != null)
      {
        if (!Util.Warp(driver, car, VehicleSeat.Driver)) { try { driver.Delete(); } catch { } driver = null; }
        else { Compat.Arm(driver); if (prisoner) escortCops.Add(driver); else Bus.AddSpecial(driver); }
      }
      // A cruiser ahead, another behind, each with two officers.
      float ph = 0f; try { ph = car.Heading; } catch { }
      // Heading is in degrees; the extra quarter turn points the offset along the car's nose.
      // Example: heading 0 gives an offset of 9 m along +Y.
      double rad = ph * Math.PI / 180.0 + Math.PI / 2;   // the car's forward axis in world terms
      Vector3 fwd = new Vector3((float)Math.Cos(rad) * 9f, (float)Math.Sin(rad) * 9f, 0f);
      Vector3 dest = Util.RoadSpot(at, rng, 700f, 1300f);
      bool okF = SpawnEscortCar(new Vector3(at.X + fwd.X, at.Y + fwd.Y, at.Z), ph, dest);
      bool okB = SpawnEscortCar(new Vector3(at.X - fwd.X, at.Y - fwd.Y, at.Z), ph, dest);
      // One surviving cruiser is enough; only when both fail is the VIP car and its crew removed,
      // and the caller falls back to a normal mobile target.
      if (!okF && !okB) { try { car.Delete(); } catch { } try { t.Delete(); } catch { } if (driver != null) { try { driver.Delete(); } catch { } } return false; }

      target = t; tCar = car;
      Bus.AddSpecial(t);
      try { carStartHealth = car.Health; } catch { carStartHealth = 1000; }
      targetPos = at;
      Util.DropBlip(ref areaBlip);
      try { targetBlip = t.AttachBlip(); targetBlip.Color = BlipColor.Red; Util.NameBlip(targetBlip, "Target"); } catch { }
      try { if (driver != null) driver.Task.DriveTo(car, dest, 20f, true, false); } catch { }
      nextRoam = Environment.TickCount + 80000;
      spawned = true;
      Ui.Msg("Handler: " + (prisoner ? "He is a PRISONER in a police transport" : "He is a VIP") + ", under POLICE ESCORT: a police car in front, one behind. Killing officers will cost you. The job pays 50% more.");
      return true;
    }

    // A target who drives around: a car or bike of his own, bodyguards with him.
    private bool SpawnMobile(Ped pl)
    {
      if (escort)
      {
        if (SpawnEscort(pl)) return true;
        // Clears the flags so the pay multiplier and the escort reputation bonus do not apply to a
        // plain hunt.
        escort = false; prisoner = false;   // no police cars this time: a normal hunt
      }
      Vector3 at = World.GetNextPositionOnStreet(targetPos);
      string[] carN = bike ? new string[] { "nrg900", "pcj600", "faggio" }
                           : new string[] { "sentinel", "schafter", "premier", "washington", "cognoscenti", "stallion", "sultan" };
      Vehicle car = null;
      int start = rng.Next(carN.Length);
      for (int i = 0; i < carN.Length && car == null; i++)
      {
        try { car = Util.MakeCar(new Model(carN[(start + i) % carN.Length]), at); } catch { }
        if (!Compat.Ok(car)) car = null;
      }
      if (car == null) return false;
      Ped t = Compat.Spawn(TargetModels, at, rng);
      if (t == null) t = Compat.Spawn(Cfg.GangModels, at, rng);
      if (t == null) { try { car.Delete(); } catch { } return false; }
      Util.Warp(t, car, VehicleSeat.Driver);
      target = t; tCar = car;
      Bus.AddSpecial(t);
      VehicleSeat[] seats = { VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
      for (int i = 0; i < guardCount && i < seats.Length; i++)
      {
        Ped gp = Compat.Spawn(Cfg.GangModels, at, rng);
        if (gp == null) continue;
        Util.Warp(gp, car, seats[i]); Compat.Arm(gp);
        Bus.AddSpecial(gp); guards.Add(new Npc { P = gp });
      }
      try { carStartHealth = car.Health; } catch { carStartHealth = 1000; }
      targetPos = at;
      Util.DropBlip(ref areaBlip);
      try { targetBlip = t.AttachBlip(); targetBlip.Color = BlipColor.Red; Util.NameBlip(targetBlip, "Target"); } catch { }
      int now = Environment.TickCount;
      try { t.Task.DriveTo(car, Util.RoadSpot(at, rng, 600f, 1200f), 28f, true, false); } catch { }
      nextRoam = now + 80000; spawned = true;
      Ui.Msg(bike ? "Handler: He's on a motorbike. Don't lose him." : "Handler: That's his car. " + (guards.Count > 0 ? "He has people in the car with him." : "He's alone."));
      return true;
    }

    private void RemoveBench()
    {
      if (bench != null) { try { bench.Delete(); } catch { } bench = null; }
    }

    private void SpawnTarget(Ped pl)
    {
      if (mobile && SpawnMobile(pl)) return;
      // If the car could not be made, the target becomes a pedestrian and the driving behaviour is
      // turned off.
      mobile = false;
      Vector3 site;
      if (!Util.StreetSpot(targetPos, 40f, out site)) site = Compat.Pavement(targetPos);

      Ped t = Compat.Spawn(TargetModels, site, rng);
      if (t == null) t = Compat.Spawn(Cfg.GangModels, site, rng);
      if (t == null) { Cancel("Handler: Couldn't get eyes on the target. Job scrapped."); return; }
      target = t;
      Bus.AddSpecial(t);
      Compat.Stand(t);
      targetPos = site;
      string doingWhat = "He is standing around.";
      // Bench is turned into phone, so the bench text below is never shown.
      if (idleKind == 3) idleKind = 4;
      if (idleKind == 3) doingWhat = "He is chilling on a bench.";
      if (idleKind == 4) { Compat.Phone(t, 600000); doingWhat = "He is on the phone."; }
      if (idleKind == 2) { Compat.Wander(t); doingWhat = "He is wandering around town."; }
      if (idleKind == 1) doingWhat = "He is strolling from place to place.";
      Util.DropBlip(ref areaBlip);
      try { targetBlip = t.AttachBlip(); targetBlip.Color = BlipColor.Red; Util.NameBlip(targetBlip, "Target"); } catch { }

      for (int i = 0; i < guardCount; i++)
      {
        Vector3 gp = Ui.Around(site, rng, 2f, 5f);
        // Only the first bodyguard gets a stronger loadout, rising at tiers 2 and 4.
        Ped gped = Util.SpawnHostile(gp, rng, Cfg.GangModels, i == 0 ? (tier >= 4 ? 2 : (tier >= 2 ? 1 : 0)) : 0);
        if (gped == null) continue;
        Compat.Stand(gped);
        Bus.AddSpecial(gped);
        guards.Add(new Npc { P = gped });
      }
      spawned = true;
      Ui.Msg("Handler: That's him. " + doingWhat + " " + (guards.Count > 0 ? "Watch the bodyguards." : ""));
    }

    private void OnDraw(object sender, GraphicsEventArgs e)
    {
      Crumb.Set("D:Hitman");
      try
      {
        if (!active) return;
        Ped pl = Player.Character;
        if (!Compat.Ok(pl)) return;
        int left = Math.Max(0, (endTime - Environment.TickCount) / 1000);
        Vector3 tgt = spawned && Compat.Ok(target) ? target.Position : targetPos;
        var lines = new List<string>();
        lines.Add("CONTRACT: " + targetName + (killed ? "  (leave the area)" : ""));
        lines.Add("Distance " + (int)Ui.Dist2D(pl.Position, tgt) + " m   Time " + (left / 60) + ":" + (left % 60).ToString("00"));
        lines.Add("Client wants: " + PrefShort[pref]);
        lines.Add("Target: " + (aware ? "ALERTED" : "unaware") + (mobile ? (bike ? " (on a bike)" : " (in a car)") : (idleKind == 1 ? " (strolling)" : idleKind == 2 ? " (wandering)" : idleKind == 3 ? " (on a bench)" : idleKind == 4 ? " (on the phone)" : "")));
        lines.Add("Clean: " + (everWanted || Bus.ReportCount != startReports ? "lost" : "ok") + "   Silent: " + (gunfire ? "lost" : "ok") + "   (F11 cancels)");
        Ui.Right(e, 0, lines);
      }
      catch { }
    }

    /// <summary>
    /// Identical consecutive errors are written once; a different one resets it.
    /// </summary>
    private void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Hitman.log", s); }

    private static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Hitman.sav"); } }

    private void Save()
    {
      try { File.WriteAllText(SavePath, "rep=" + rep + "\ndone=" + done + "\n"); } catch { }
    }

    private void Load()
    {
      try
      {
        if (!File.Exists(SavePath)) return;
        foreach (var line in File.ReadAllLines(SavePath))
        {
          // A bad number throws and stops reading the rest; values already read stay.
          if (line.StartsWith("rep=")) rep = int.Parse(line.Substring(4));
          else if (line.StartsWith("done=")) done = int.Parse(line.Substring(5));
        }
      }
      catch { }
    }
  }
}
