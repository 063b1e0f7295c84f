/*
 * Spawns informants and undercover agents in heated districts near the player and tracks them in
 * the shared Moles.All list. Each one-second tick first releases every mole if the player has just
 * died. It then spawns into districts that are hot, close, open and off cooldown. Last, it updates
 * each mole: dropping gone, dead or distant ones, building suspicion from the player's threats,
 * starting flight and the partner's attack, and toggling radar blips. The constructor publishes
 * nearest-mole queries and a kill-by-others action on Bus; a player kill lowers heat and brings
 * three stars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Informants and undercover agents turn up in districts with heat. Killing one yourself lowers
    // that district's heat but earns three stars; having one taken care of by others costs no stars.
    public class TaskForceMoles : Script
    {
        static readonly string[] InformerModels = { "M_Y_SHADY_02", "M_Y_DODGY_01" };
        static readonly string[] UndercoverModels = { "M_Y_BUSINESS_01", "M_Y_DOWNTOWN_01", "M_Y_STREET_01" };
        /// <summary>
        /// Models for the armed partner that joins an undercover agent when the district's heat is
        /// 40 or more.
        /// </summary>
        static readonly string[] SecurityModels = { "M_M_SECURITYMAN", "M_Y_BOUNCER_01", "M_Y_BOUNCER_02", "M_M_ENFORCER" };

        /// <summary>
        /// Tick time of the previous update, used to derive dt; on the first tick it is 0, so the
        /// elapsed time is huge and gets clamped.
        /// </summary>
        int lastTick;
        /// <summary>
        /// Previous death state, so the release-everything step runs once per death rather than on
        /// every tick while dead.
        /// </summary>
        bool wasDead;
        string lastErr;
        Random rng = new Random();
        /// <summary>
        /// Per-district earliest time for the next spawn attempt, pushed 75 s ahead whenever a
        /// district is short of moles.
        /// </summary>
        Dictionary<string, int> nextSpawn = new Dictionary<string, int>();
        /// <summary>
        /// Per-district five-minute block on spawning after a mole there is killed, by the player
        /// or by others.
        /// </summary>
        Dictionary<string, int> cooldown = new Dictionary<string, int>();

        public TaskForceMoles()
        {
            Boot.Enter("TaskForceMoles");
            // These delegates let other scripts ask about the nearest mole and order it removed,
            // without holding a reference to this script.
            Bus.MoleText = new Func<string>(NearestMoleText);
            Bus.MoleKind = new Func<int>(NearestMoleKind);
            Bus.MolePed = new Func<Ped>(delegate { Moles.Mole m = NearestMole(); return m == null ? null : m.P; });
            Bus.MoleTakenCare = new Action<bool>(KillNearestByOthers);
            Interval = 1000;
            Tick += OnTick;
            Boot.Done("TaskForceMoles");
        }

        /// <summary>
        /// Drops the blip and the special marks for mole and partner, then deletes or releases both
        /// peds; callers must still remove the entry from Moles.All.
        /// </summary>
        void Remove(Moles.Mole m, bool delete)
        {
            Util.DropBlip(ref m.B);
            Bus.RemoveSpecial(m.P);
            Bus.RemoveSpecial(m.Partner);
            if (Compat.Ok(m.P)) { try { if (delete) m.P.Delete(); else m.P.NoLongerNeeded(); } catch { } }
            if (Compat.Ok(m.Partner)) { try { if (delete) m.Partner.Delete(); else m.Partner.NoLongerNeeded(); } catch { } }
        }

        /// <summary>
        /// Counts every tracked entry for the district, including dead ones kept for a strike
        /// caller, so those still fill the district's quota.
        /// </summary>
        int Alive(string zone)
        {
            int n = 0;
            foreach (Moles.Mole m in Moles.All) if (m.Zone == zone) n++;
            return n;
        }

        /// <summary>
        /// Tries up to 8 pavement points 15 to 140 m from the heat centre and keeps the first that
        /// is 45 to 230 m from the player and in the same district; if none fits, nothing spawns
        /// until the next allowed attempt.
        /// </summary>
        void Spawn(Ped pl, string zone, Vector3 center, float heat, int now)
        {
            Vector3 sp = new Vector3();
            bool ok = false;
            for (int i = 0; i < 8 && !ok; i++)
            {
                sp = Compat.Pavement(Ui.Around(center, rng, 15f, 140f));
                float d = Ui.Dist2D(pl.Position, sp);
                ok = d > 45f && d < 230f && Raids.ZoneKey(sp) == zone;
            }
            if (!ok) return;
            // About 55% informants and 45% undercover agents.
            bool informant = rng.NextDouble() < 0.55;
            Ped p = Compat.Spawn(informant ? InformerModels : UndercoverModels, sp, rng);
            if (p == null) return;
            Moles.Mole m = new Moles.Mole { P = p, Zone = zone, Kind = informant ? 1 : 2 };
            Bus.AddSpecial(p);
            // Informants stand or talk on the phone; undercover agents wander and, when heat
            // is high, bring an armed security partner.
            if (informant)
            {
                if (rng.Next(2) == 0) Compat.Phone(p, 600000); else Compat.Stand(p);
            }
            else
            {
                Compat.Wander(p);
                if (heat >= 40f)
                {
                    Ped sec = Compat.Spawn(SecurityModels, Ui.Around(sp, rng, 2f, 4f), rng);
                    if (sec != null) { Compat.Arm(sec); Bus.AddSpecial(sec); Compat.Wander(sec); m.Partner = sec; }
                }
            }
            Moles.All.Add(m);
        }

        /// <summary>
        /// Picks the closest valid mole by 3D distance and returns null when none qualifies; dead
        /// moles still count while they are strike targets, so a caller can find its victim.
        /// </summary>
        Moles.Mole NearestMole()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return null;
            Moles.Mole best = null;
            float bd = 1e9f;
            foreach (Moles.Mole m in Moles.All)
            {
                if (!Compat.Ok(m.P)) continue;
                if (Compat.Dead(m.P) && !Bus.StrikeTargets.Contains(m.P)) continue;
                float d = Ui.Dist(pl.Position, m.P.Position);
                if (d < bd) { bd = d; best = m; }
            }
            return best;
        }

        string NearestMoleText()
        {
            Moles.Mole m = NearestMole();
            Ped pl = Player.Character;
            if (m == null || !Compat.Ok(pl)) return null;
            // The distance is truncated, so 37.8 m reads "37 m away".
            return (m.Kind == 1 ? "informant" : "undercover agent") + " " + ((int)Ui.Dist(pl.Position, m.P.Position)).ToString() + " m away";
        }

        int NearestMoleKind()
        {
            Moles.Mole m = NearestMole();
            return m == null ? 0 : m.Kind;
        }

        /// <summary>
        /// Applies the same heat cut and cooldown as a player kill, but with no reputation loss and
        /// no stars. A visible death shows a blood kill and leaves the body released; otherwise the
        /// ped is deleted.
        /// </summary>
        void KillNearestByOthers(bool visibleDeath)
        {
            Moles.Mole m = NearestMole();
            if (m == null) { Ui.Msg("He is gone already."); return; }
            // An informant is worth 30 heat, an agent 60.
            float lose = m.Kind == 1 ? 30f : 60f;
            Raids.ReduceZone(m.Zone, lose);
            cooldown[m.Zone] = Environment.TickCount + 300000;
            string nm = Raids.Names.ContainsKey(m.Zone) ? Raids.Names[m.Zone] : m.Zone;
            Phone.Send("TASK FORCE", (m.Kind == 1 ? "POLICE INFORMANT" : "UNDERCOVER AGENT") + " TAKEN CARE OF IN " + nm.ToUpper() + ". HEAT -" + ((int)lose).ToString() + " THERE. NO STARS - IT WAS NOT YOU.");
            if (visibleDeath && Compat.Ok(m.P)) Util.BloodKill(m.P);
            Remove(m, !visibleDeath);
            Moles.All.Remove(m);
        }

        /// <summary>
        /// Runs only when the player damaged the dead mole; the reputation loss is capped within an
        /// hour.
        /// </summary>
        void Killed(Moles.Mole m, int now)
        {
            // Reputation hit (capped per hour), less heat in the district, and three stars.
            Rep.StyleAddCapped("mole", -2f, 10f, 3600000, "killed " + (m.Kind == 1 ? "an informant" : "an undercover agent"));
            Rep.Add("hit", 1f, null);
            if (Bus.TrustHit != null) Bus.TrustHit(5f, "an informant");
            float lose = m.Kind == 1 ? 30f : 60f;
            Raids.ReduceZone(m.Zone, lose);
            cooldown[m.Zone] = now + 300000;
            string nm = Raids.Names.ContainsKey(m.Zone) ? Raids.Names[m.Zone] : m.Zone;
            Phone.Send("TASK FORCE", (m.Kind == 1 ? "POLICE INFORMANT" : "UNDERCOVER AGENT") + " DOWN IN " + nm.ToUpper() + ". HEAT -" + ((int)lose).ToString() + " THERE. NO PAY FOR THIS ONE - AND THE POLICE WANT YOU FOR IT.");
            Bus.RaiseHeat(Player, 3, m.Kind == 1 ? "You killed a police informant - 3 stars!" : "You killed an undercover agent - 3 stars!");
        }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:TaskForceMoles");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                // Clamped to 2 s so a long pause cannot make suspicion build up all at once.
                float dt = Math.Min(2f, (now - lastTick) / 1000f);
                lastTick = now;

                bool dead = Compat.Dead(pl);
                if (dead && !wasDead) { foreach (Moles.Mole d in Moles.All) Remove(d, false); Moles.All.Clear(); }
                wasDead = dead;
                if (dead) return;

                // Spawn small teams of undercover agents / informants in hot districts.
                foreach (KeyValuePair<string, float> kv in Raids.Heat)
                {
                    // Districts under 8 heat get no moles.
                    if (kv.Value < 8f) continue;
                    Vector3 hz;
                    if (!Raids.HeatPos.TryGetValue(kv.Key, out hz) || Ui.Dist2D(pl.Position, hz) > 300f) continue;
                    if (!Areas.Open(hz)) continue;
                    int untilSp;
                    if (cooldown.TryGetValue(kv.Key, out untilSp) && now < untilSp) continue;
                    if (nextSpawn.TryGetValue(kv.Key, out untilSp) && now < untilSp) continue;
                    // Wanted count grows by one per 25 heat, up to 3: heat 8 gives 1, 30 gives 2,
                    // 50 or more gives 3.
                    int want = Math.Min(3, 1 + (int)(kv.Value / 25f));
                    if (Alive(kv.Key) >= want) continue;
                    // Set before the Director check, so a refused spawn still waits the full 75 s.
                    nextSpawn[kv.Key] = now + 75000;
                    if (!Director.May("Moles", false)) continue;
                    Spawn(pl, kv.Key, hz, kv.Value, now);
                }

                // Nearby ones watch you; when threatened (or when they hear shots) they flee and the
                // partner fights. While revealed they show on the radar.
                bool rev = Moles.Revealed;
                for (int i = Moles.All.Count - 1; i >= 0; i--)
                {
                    Moles.Mole m = Moles.All[i];
                    if (!Compat.Ok(m.P)) { Remove(m, false); Moles.All.RemoveAt(i); continue; }
                    if (Compat.Dead(m.P))
                    {
                        // A dead strike target is neither credited nor removed here, so the
                        // requesting script can credit it.
                        if (Bus.StrikeTargets.Contains(m.P)) { /* left in place for the caller to credit */ }
                        else
                        {
                            // Only a kill the player took part in is charged to him; the partner
                            // turns on the player either way.
                            if (Compat.DamagedBy(m.P, pl)) Killed(m, now);
                            if (Compat.Ok(m.Partner) && !Compat.Dead(m.Partner)) Util.Fight(m.Partner, pl);
                            Remove(m, false);
                            Moles.All.RemoveAt(i);
                        }
                        continue;
                    }
                    float d = Ui.Dist(pl.Position, m.P.Position);
                    // Beyond 420 m the mole and partner are deleted outright.
                    if (d > 420f) { Remove(m, true); Moles.All.RemoveAt(i); continue; }
                    bool threat = Compat.Armed(pl) && (Compat.Targetting(Player) || Bus.Shooting() || Bus.WeaponOut);
                    // Suspicion builds while an armed player threatens within 28 m and is seen (or
                    // is within 8 m), and decays otherwise. With 1 s ticks, it reaches the 1.2 s
                    // threshold on the second such tick.
                    if (threat && d < 28f && (Compat.Spotted(m.P, pl) || d < 8f)) m.Seen += dt; else m.Seen = Math.Max(0f, m.Seen - dt);
                    bool heardSomething = Compat.DamagedBy(m.P, pl) || (Bus.Shooting() && d < Bus.HearCivs);
                    // Fled is one-way, so the flee order and the partner's attack are given once.
                    if (!m.Fled && (m.Seen >= 1.2f || heardSomething))
                    {
                        m.Fled = true;
                        Util.Flee(m.P, pl);
                        if (Compat.Ok(m.Partner)) Util.Fight(m.Partner, pl); // partner attacks
                    }
                    // Blips follow Moles.Revealed, added while it is set and removed when it
                    // clears.
                    if (rev && m.B == null)
                    {
                        try { m.B = m.P.AttachBlip(); m.B.Color = BlipColor.Yellow; Util.NameBlip(m.B, m.Kind == 1 ? "Informant (-30 heat)" : "Undercover agent (-60 heat)"); } catch { }
                    }
                    else if (!rev && m.B != null) Util.DropBlip(ref m.B);
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Only a message that differs from the last one logged is written, so a repeating failure
        /// leaves one line.
        /// </summary>
        void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Moles.log", s);
        }
    }
}
