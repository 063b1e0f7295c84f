/*
 * Spawns dealer couriers near the player and tracks each in a list until it expires, dies, drifts
 * beyond 600 m or is robbed. Each half-second tick spawns a new courier when the timer and
 * conditions allow, then makes every courier drop loot when hurt enough, flee from a weapon or
 * damage, or wander. Loot goes through Bus.DropLoot and can trigger an ambush. The constructor
 * publishes Bus callbacks so other scripts can locate, describe, rob or snipe the nearest courier.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    // ============================================================== Random couriers
    // Occasionally a dealer's courier walks near you with a duffel bag (red blip). Hurt him enough
    // and he drops it, or have a gang rob him for a cut.
    public class Couriers : Script
    {
        /// <summary>
        /// Spawning stops while this many couriers are tracked.
        /// </summary>
        const int MaxCouriers = 3;
        const int CourierBlipColor = 9;
        /// <summary>
        /// Dropped makes the loot pay out once; StartHealth is the health the bag-drop check
        /// compares against; Fled stops the wander orders.
        /// </summary>
        sealed class Courier
        {
            public Ped P; public Blip B; public bool Dropped; public int EndAt, NextWalk, StartHealth = 100;
            public bool Fled;
        }
        private readonly Random rng = new Random();
        private readonly List<Courier> list = new List<Courier>();

        int nextCourier;
        bool wasDead;
        string lastErr;

        public Couriers()
        {
            Boot.Enter("Couriers");
            // The first courier can appear 90-180 s after load; later attempts come every 120-240
            // s.
            nextCourier = Environment.TickCount + rng.Next(90000, 180000);
            Bus.CourierPed = () => NearestCourier() == null ? null : NearestCourier().P;
            Bus.CourierInfo = () =>
            {
                Courier c = NearestCourier();
                var pl = Player.Character;
                return c != null && Compat.Ok(pl) ? "courier " + (int)Ui.Dist(pl.Position, c.P.Position) + " m away" : null;
            };
            // Gang deal: the gang robs the nearest courier for a cut.
            Bus.CourierGang = (cutPct, success) => GangRobbed(cutPct, success);
            // Pays the loot only if the bag hasn't dropped, then kills the courier; the tick later
            // removes the dead ped.
            Bus.CourierSnipe = () =>
            {
                Courier c = NearestCourier();
                var pl = Player.Character;
                if (c == null || !Compat.Ok(pl)) Ui.Msg("No courier in sight.");
                else
                {
                    if (!c.Dropped) { c.Dropped = true; Loot(pl, c); }
                    Util.BloodKill(c.P);
                }
            };
            Interval = 500;
            Tick += OnTick;
            Boot.Done("Couriers");
        }

        /// <summary>
        /// Dead couriers count only while listed in Bus.StrikeTargets; with no player or no courier
        /// the result is null.
        /// </summary>
        Courier NearestCourier()
        {
            var pl = Player.Character; if (!Compat.Ok(pl)) return null;
            Courier best = null; float bd = 1e9f;
            foreach (var c in list)
                if (Compat.Ok(c.P) && (!Compat.Dead(c.P) || Bus.StrikeTargets.Contains(c.P)))
                {
                    float d = Ui.Dist(pl.Position, c.P.Position);
                    if (d < bd) { bd = d; best = c; }
                }
            return best;
        }

        void GangRobbed(int cutPct, bool success)
        {
            Courier c = NearestCourier();
            if (c == null) { Ui.Msg("The courier is gone."); return; }
            if (success)
            {
                // The deposit minus the cut the gang takes for the job
                int amt = rng.Next(300, 1201) * (100 - cutPct) / 100;
                int drug = rng.Next(6);
                int g = Math.Max(1, rng.Next(4, 13) * (100 - cutPct) / 100);
                Bus.Earn(Player, amt, 4);
                int stuffed = Bus.PutInBag(drug, g);
                // The drug is named only if PutInBag reports that some of it went into the bag.
                Phone.Send("GANG", "YOUR PEOPLE ROBBED THE COURIER: +$" + amt + (stuffed > 0 ? " AND " + stuffed + "x " + Cfg.DrugName[drug].ToUpper() + " IN YOUR BAG" : "") + " (THEIR CUT " + cutPct + "%).");
                // If Die throws, health is set to 0 instead.
                if (Compat.Ok(c.P)) { try { c.P.Die(); } catch { try { c.P.Health = 0; } catch { } } }
            }
            else Phone.Send("GANG", "THE COURIER GOT AWAY FROM YOUR PEOPLE.");
            // The courier is dropped from tracking whether or not the robbery worked.
            Remove(c);
            list.Remove(c);
        }

        /// <summary>
        /// Releases the blip, the Bus registration and the ped, but leaves the list entry for the
        /// caller to remove.
        /// </summary>
        void Remove(Courier c)
        {
            Util.DropBlip(ref c.B);
            Bus.RemoveSpecial(c.P);
            if (Compat.Ok(c.P)) try { c.P.NoLongerNeeded(); } catch { }
        }

        void ClearAll()
        {
            foreach (var c in list) Remove(c);
            list.Clear();
        }

        void Spawn(Ped pl)
        {
            // A secluded point 120-220 m away; if it isn't open or within 90 m of a road, this
            // attempt is skipped until the next interval.
            Vector3 at = Util.SecludedSpot(Ui.Around(pl.Position, rng, 120f, 220f));
            if (!Areas.Open(at) || !Util.NearRoad(at, 90f)) return;
            Ped ped = Compat.Spawn(Cfg.DealerModels, at, rng);
            if (ped == null) ped = Compat.Spawn(Cfg.GangModels, at, rng);
            if (ped == null) return;
            // The lifetime is 5 minutes; StartHealth is kept at least 1.
            var c = new Courier { P = ped, EndAt = Environment.TickCount + 300000, StartHealth = Math.Max(1, ped.Health) };
            Bus.AddSpecial(ped);
            try { c.B = ped.AttachBlip(); c.B.Color = (BlipColor)CourierBlipColor; Util.NameBlip(c.B, "Courier"); } catch { }
            list.Add(c);
            Phone.Send("COURIER", "A dealer's courier is on foot nearby with a duffel bag (red blip). 5 minutes. Don't spook him with a weapon out.");
        }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Couriers");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                if (dead && !wasDead) ClearAll();
                wasDead = dead;
                if (dead) return;
                int now = Environment.TickCount;
                if (now >= nextCourier)
                {
                    // The timer moves on even when the conditions below block the spawn.
                    nextCourier = now + rng.Next(120000, 240000);
                    if (list.Count < MaxCouriers && Player.WantedLevel == 0 && Ui.Owner == null && Director.May("Couriers", false))
                        Spawn(pl);
                }
                // Iterating backwards lets RemoveAt run without skipping the next courier.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Courier c = list[i];
                    if (!Compat.Ok(c.P) || now > c.EndAt) { Remove(c); list.RemoveAt(i); continue; }
                    if (Compat.Dead(c.P))
                    {
                        // A dead strike target stays tracked.
                        if (Bus.StrikeTargets.Contains(c.P)) continue;
                        // A death pays out only if the player caused the damage and the bag hadn't
                        // dropped yet.
                        if (!c.Dropped && Compat.DamagedBy(c.P, pl)) Loot(pl, c);
                        Remove(c); list.RemoveAt(i); continue;
                    }
                    // Hurt enough, he drops the bag (JobRules)
                    if (!c.Dropped && Compat.DamagedBy(c.P, pl))
                    {
                        bool drops = false;
                        try { drops = JobRules.CourierDropsBag(c.P.Health, c.StartHealth); } catch { }
                        if (drops) { c.Dropped = true; Loot(pl, c); }
                    }
                    // A weapon out within 25 m, or any damage: he bolts
                    float dist = Ui.Dist(pl.Position, c.P.Position);
                    bool armedNearby = Compat.Armed(pl);
                    // Fleeing is triggered once; after that no more wander orders are given.
                    if (!c.Fled && ((armedNearby && dist < 25f) || Compat.DamagedBy(c.P, pl)))
                    {
                        c.Fled = true;
                        Util.Flee(c.P, pl);
                    }
                    else if (!c.Fled && now >= c.NextWalk)
                    {
                        // A new pavement point 50-140 m away every 20 seconds.
                        c.NextWalk = now + 20000;
                        try { c.P.Task.GoTo(Compat.Pavement(Ui.Around(c.P.Position, rng, 50f, 140f))); } catch { }
                    }
                    if (dist > 600f) { Remove(c); list.RemoveAt(i); }
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Costs 3 trust and drops $300-1200 and 4-12 of a random drug at the courier, or at the
        /// player if the ped is gone. Next(2, 4) makes the ambush 2 or 3 men, with a 60% chance.
        /// </summary>
        void Loot(Ped pl, Courier c)
        {
            if (Bus.TrustHit != null) Bus.TrustHit(3f, "a courier");
            int amt = rng.Next(300, 1201);
            int drug = rng.Next(6);
            int g = rng.Next(4, 13);
            Vector3 at = Compat.Ok(c.P) ? c.P.Position : pl.Position;
            if (Bus.DropLoot != null) Bus.DropLoot(at, amt, drug, g, "the courier's duffel bag", 1, -1, 0);
            // Often their crew was watching and comes for you
            if (rng.NextDouble() < 0.6 && Bus.Ambush != null) Bus.Ambush(rng.Next(2, 4), "The courier's crew is coming for you!");
        }

        /// <summary>
        /// Logs an error only when it differs from the previous one.
        /// </summary>
        void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Couriers.log", s); }
    }
}
