/*
 * Lets the player execute specific mission targets at close range: the meeting chief, listed
 * leaders, or the current courier, mole or hit target. A 250 ms tick picks a victim the armed
 * player is aiming at within 12 m, makes him raise his hands and, after 1.2 s, turns on the
 * on-screen prompt. Pressing E starts a timed kill that the tick then finishes. The field shootAt
 * links the two: while it is set, the tick only completes the kill and skips victim selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    public class Execution : Script
    {
        Ped victim;
        int victimSince, lastHands;
        int shootAt;
        int aimUntil;
        bool meleeKill;
        bool prompt;
        string lastErr;

        public Execution()
        {
            Boot.Enter("Execution");
            Interval = 250;
            Tick += OnTick;
            KeyDown += OnKey;
            PerFrameDrawing += OnDraw;
            Boot.Done("Execution");
        }

        /// <summary>
        /// Each Bus provider is optional and is checked for null before it is called, so targets
        /// only count for features that have registered one.
        /// </summary>
        static bool IsExecutable(Ped p)
        {
            if (!Compat.Ok(p) || Compat.Dead(p)) return false;
            Ped c = Meeting.Chief;
            if (c != null && p.Equals(c)) return true;
            if (Bus.LeaderPeds != null)
            {
                List<Ped> L = Bus.LeaderPeds();
                if (L != null)
                    foreach (Ped q in L) if (q != null && p.Equals(q)) return true;
            }
            Ped x = Bus.CourierPed != null ? Bus.CourierPed() : null;
            if (x != null && p.Equals(x)) return true;
            x = Bus.MolePed != null ? Bus.MolePed() : null;
            if (x != null && p.Equals(x)) return true;
            x = Bus.HitPed != null ? Bus.HitPed() : null;
            if (x != null && p.Equals(x)) return true;
            return false;
        }

        /// <summary>
        /// A target counts as guarded if any other living non-cop ped within 12 m is in Bus.Special
        /// and is neither the player's crew nor a defender.
        /// </summary>
        static bool Guarded(Ped target, Ped pl)
        {
            Ped[] near = World.GetPeds(target.Position, 12f);
            if (near == null) return false;
            foreach (Ped n in near)
            {
                if (!Compat.Ok(n) || Compat.Dead(n) || n.Equals(target) || n.Equals(pl) || Compat.IsCop(n)) continue;
                if (!Bus.Special.Contains(n)) continue;
                if (Bus.IsCrew != null && Bus.IsCrew(n)) continue;
                if (Bus.IsDefender != null && Bus.IsDefender(n)) continue;
                return true;
            }
            return false;
        }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Execution");
            try
            {
                Ped pl = Player.Character;
                // Reset at the start of every tick, so the prompt stays on only while all the
                // conditions below hold again.
                prompt = false;
                if (!(Compat.Ok(pl) && !Compat.Dead(pl)) || Ui.Owner != null)
                {
                    victim = null; return;
                }
                bool inVeh = false;
                try { inVeh = pl.isInVehicle(); }
                catch { }
                int now = Environment.TickCount;
                // An execution is in progress - finish it when the time is up.
                if (shootAt != 0)
                {
                    // After aiming at him, the player fires.
                    if (aimUntil != 0 && now >= aimUntil)
                    {
                        aimUntil = 0;
                        if (Compat.Ok(victim))
                        {
                            try { pl.Task.ShootAt(victim, ShootMode.FollowThroughMelee, 900); }
                            catch { }
                        }
                    }
                    if (now >= shootAt)
                    {
                        shootAt = 0;
                        // The final blow always lands.
                        if (Compat.Ok(victim) && !Compat.Dead(victim))
                        {
                            // A gun kill uses the blood kill, while a melee kill sets health to 0
                            // directly. Clearing the player's tasks then ends the fight task
                            // started in OnKey.
                            if (!meleeKill) Util.BloodKill(victim);
                            else
                            {
                                try { victim.Health = 0; }
                                catch { }
                            }
                        }
                        if (meleeKill)
                        {
                            try { pl.Task.ClearAll(); }
                            catch { }
                        }
                        if (Compat.Ok(victim))
                        {
                            Bus.Executed.Add(victim);
                            while (Bus.Executed.Count > 20) Bus.Executed.RemoveAt(0);
                        }
                        victim = null;
                    }
                    return;
                }
                // Not while driving, wanted or firing.
                if (inVeh || Player.WantedLevel > 0 || Bus.Shooting() || (now - Bus.LastShotTick < 6000 && Bus.LastShotTick != 0))
                {
                    victim = null; return;
                }
                // Keep or drop the current victim.
                if (victim == null || !Compat.Ok(victim) || Compat.Dead(victim) || Ui.Dist(pl.Position, victim.Position) > 12f || !Compat.Armed(pl) || !Compat.AimedAt(Player, victim)) victim = null;
                if (victim == null)
                {
                    Ped[] near = World.GetPeds(pl.Position, 12f);
                    if (near == null) return;
                    foreach (Ped n in near)
                    {
                        if (!IsExecutable(n)) continue;
                        if (!Compat.AimedAt(Player, n)) continue;
                        if (!Compat.Armed(pl)) continue;
                        victim = n;
                        // Restarts the timing for hands-up (after 700 ms) and for the prompt
                        // (after 1200 ms).
                        victimSince = now;
                        break;
                    }
                    if (victim == null) return;
                }
                // Someone still guarding them - not execution time.
                if (Guarded(victim, pl)) { return; }
                // Hands up, renewed every few seconds.
                if (now - victimSince > 700 && now - lastHands > 6000)
                {
                    lastHands = now;
                    // Hands-up lasts 30 s, but it is re-issued at most every 6 s while the victim
                    // stays selected.
                    try { victim.Task.HandsUp(30000); }
                    catch { }
                }
                // The prompt only comes on once he is raising his hands.
                prompt = now - victimSince > 1200;
            }
            catch (Exception ex)
            {
                LogOnce(ex.ToString());
            }
        }

        void OnKey(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                // Acts only when the prompt is showing and the victim is within 12 m.
                if (e.Key != Keys.E || !prompt || !Compat.Ok(victim)) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Ui.Dist(pl.Position, victim.Position) > 12f) return;
                meleeKill = Compat.IsMelee(pl);
                try { pl.Task.ClearAll(); }
                catch { }
                if (meleeKill)
                {
                    // Melee: the player fights him while he is still alive.
                    try { pl.Task.FightAgainst(victim); }
                    catch { }
                    aimUntil = 0;
                }
                else
                {
                    try { pl.Task.TurnTo(victim); pl.Task.AimAt(victim, 1300); }
                    catch { }
                    aimUntil = Environment.TickCount + 1100;
                }
                Bus.Executed.Add(victim);
                // A gun kill waits for the 1.1 s aim plus the finish time from ExecRules. A melee
                // kill waits only for the finish time, because the fight starts at once.
                shootAt = Environment.TickCount + (meleeKill ? 0 : 1100) + ExecRules.FinishMs(meleeKill);
                Ui.Msg("Executed.");
                prompt = false;
                Util.Trace("execution: shot at the victim");
                // Records the execution with Rep's style tracking under the "execution" key, with
                // the value and limits given in the call.
                Rep.StyleAddCapped("execution", -5f, 15f, 3600000, "an execution");
            }
            catch (Exception ex)
            {
                LogOnce(ex.ToString());
            }
        }

        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Execution");
            try
            {
                if (prompt && Ui.Owner == null)
                    Ui.Hint(e, "E - EXECUTE him (he is on his knees)");
            }
            catch { }
        }

        void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Execution.log", s);
        }
    }
}
