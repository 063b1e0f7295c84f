/*
 * Runs a rotating car export list in which four distinct models out of twelve are wanted at a
 * time. X in a listed car near a chop spot starts a 3.5 s handover; a later tick then deletes the
 * car, pays its bounty plus 0 to 799, and draws a replacement model. The constructor resolves
 * model hashes, fills the list and publishes Match through Bus.IsExportTarget, which the chop
 * script uses to turn export cars away. The key handler sets delivering and deliverAt and OnTick
 * consumes them; OnTick also swaps one listed model every ten minutes.
 */
using System;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    // Car export list: four wanted models at a time, one swapped every 10 min, paid per model on delivery.
    public class Export : Script
    {
        /// <summary>
        /// Must not exceed Models.Length, or the fill loops in the constructor and OnTick can never
        /// finish.
        /// </summary>
        private const int ListSize = 4;
        private Vehicle delivering;
        private int deliverAt;
        private int nextRefresh;
        private bool wasDead;
        private string lastErr;
        private readonly Random rng = new Random();
        /// <summary>
        /// Model hash for each Models entry, at the same index; Match compares a vehicle's hash
        /// against these.
        /// </summary>
        private readonly int[] hashes = new int[Models.Length];
        /// <summary>
        /// Indices into Models, Labels and Bounty for the currently wanted cars, with no
        /// duplicates.
        /// </summary>
        private readonly System.Collections.Generic.List<int> wanted = new System.Collections.Generic.List<int>();
        private static readonly Keys KeyDeliver = Keys.X;
        private static readonly string[] Models = new string[] { "infernus", "comet", "banshee", "turismo", "sultanrs", "feroci", "sabregt", "sentinel", "cognoscenti", "vigero", "dukes", "stallion" };
        private static readonly string[] Labels = new string[] { "Infernus", "Comet", "Banshee", "Turismo", "Sultan RS", "Feroci", "Sabre GT", "Sentinel", "Cognoscenti", "Vigero", "Dukes", "Stallion" };
        /// <summary>
        /// Base payout per model, parallel to Models and Labels; the on-screen list shows only this
        /// base.
        /// </summary>
        private static readonly int[] Bounty = new int[] { 7000, 5500, 6500, 7500, 4500, 3000, 4000, 3500, 3500, 3800, 3200, 3000 };

        public Export()
        {
            Boot.Enter("Export");
            Interval = 500;
            for (int i = 0; i < Models.Length; i++) hashes[i] = new Model(Models[i]).Hash;
            while (wanted.Count < ListSize) AddOne();
            nextRefresh = Environment.TickCount + 600000;
            Bus.IsExportTarget = v => Match(v) >= 0;
            Tick += OnTick; KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("Export");
        }

        private void AddOne()
        {
            // Makes up to 30 random draws for an index not already listed. If every draw collides,
            // the list stays one short until a later call. With 4 of 12 taken, each draw succeeds
            // with odds 8/12.
            for (int tries = 0; tries < 30; tries++)
            {
                int pick = rng.Next(Models.Length);
                if (!wanted.Contains(pick)) { wanted.Add(pick); return; }
            }
        }

        /// <summary>
        /// Returns the Models index if the vehicle's model is currently wanted, else -1. An
        /// exception while reading the model also gives -1.
        /// </summary>
        private int Match(Vehicle v)
        {
            try
            {
                int h = v.Model.Hash;
                foreach (int i in wanted) if (hashes[i] == h) return i;
            }
            catch {}
            return -1;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Export");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                bool dead = Compat.Dead(pl);
                // On the transition into death a pending delivery is dropped, so it cannot pay out
                // after respawn.
                if (dead && !wasDead) delivering = null;
                wasDead = dead;
                if (dead) return;

                if (now >= nextRefresh)
                {
                    nextRefresh = now + 600000;
                    // Drops one random entry and refills; the dropped model can be drawn straight
                    // back.
                    if (wanted.Count > 0) wanted.RemoveAt(rng.Next(wanted.Count));
                    while (wanted.Count < ListSize) AddOne();
                    Ui.Msg("The export list changed.");
                }

                if (delivering != null && now >= deliverAt) FinishDelivery(pl);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Checks run in order and the first failure shows its message: in a vehicle, valid, not
        /// the protected car, not a gang no-sell car, within 30 of a chop spot, not wrecked, on the
        /// list.
        /// </summary>
        private void StartDelivery(Ped pl)
        {
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch {}
            if (!inVeh) return;
            Vehicle v = null;
            try { v = pl.CurrentVehicle; } catch {}
            if (!Compat.Ok(v)) return;
            if (Ui.ProtectedVehicle != null && v.Equals(Ui.ProtectedVehicle)) { Ui.Msg("That's your own car."); return; }
            if (Bus.IsNoSell(v)) { Ui.Msg("That car belongs to your gang - nobody pays for it."); return; }
            if (!Spots.NearSpot("chop", v.Position, 30)) { Ui.Msg("No export point here: use a Pay 'n' Spray garage (map icon), Brucie's garage in East Hook, or a place you marked as a chop shop (F10)."); return; }
            if (Compat.CarWrecked(v)) { Ui.Msg("Too damaged to export."); return; }
            int m = Match(v);
            if (m < 0) { Ui.Msg("That model isn't on the export list."); return; }
            delivering = v;
            deliverAt = Environment.TickCount + 3500;
            try { pl.Task.LeaveVehicle(); } catch {}
            Ui.Msg("Get out - the export crew is taking it.");
        }

        private void FinishDelivery(Ped pl)
        {
            // delivering is cleared first so that any early return ends the attempt instead of
            // retrying it every tick. The model is matched again because the list may have rotated
            // during the wait.
            Vehicle v = delivering;
            delivering = null;
            if (!Compat.Ok(v)) return;
            bool stayed = false;
            try { stayed = pl.isInVehicle(); } catch {}
            if (stayed) { Ui.Msg("Export cancelled - you stayed in the car."); return; }
            int m = Match(v);
            if (m < 0 || !Spots.NearSpot("chop", v.Position, 30)) { Ui.Msg("Export cancelled - the car is no longer at the export point."); return; }
            // Example: a Comet pays 5500 plus 0..799, so between 5500 and 6299.
            int pay = Bounty[m] + rng.Next(0, 800);
            try { v.Delete(); } catch {}
            Bus.Earn(Player, pay, Gangs.Smuggling);
            // Removes the value m, not position m, and then draws a replacement.
            wanted.Remove(m);
            AddOne();
            Ui.Msg("Exported a " + Labels[m] + ": +$" + pay);
            if (rng.NextDouble() < 0.15) Bus.RaiseAlarm(Player, 1, "Someone reported the stolen car", pl.Position);
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                if (e.Key != KeyDeliver || Ui.Owner != null) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                StartDelivery(pl);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Export");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool inVeh = false;
                try { inVeh = pl.isInVehicle(); } catch {}
                if (!inVeh) return;
                var lines = new System.Collections.Generic.List<string>();
                lines.Add("EXPORT LIST (X at a Pay 'n' Spray)");
                foreach (int m in wanted) lines.Add("  " + Labels[m] + "  $" + Bounty[m]);
                Ui.Left(e, 22, lines);
            }
            catch {}
        }

        /// <summary>
        /// Logs an error only when it differs from the previous one, so a fault that repeats every
        /// tick is written once.
        /// </summary>
        private void LogOnce(string s) { if (s != lastErr) { lastErr = s; Ui.Log("GTA4Export.log", s); } }
    }
}
