/*
 * Gangs keeps static gang state: a six-entry table whose positions index the parallel Zones,
 * NativeOwned, Wiped and Power arrays. Its helpers turn zone counts into bonus fractions per
 * category, find which gang owns a zone and format status text. Extras is a 500 ms script that
 * runs while the player is alive. It keeps orange blips on nearby marked chop spots, finishes a
 * chop two seconds after N, and sends hitmen some time after a wanted level of 4 or more is lost.
 * N outside a car, or away from a chop spot, starts a two-press confirm to mark the current place.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    // Gangs & business: every gang has HOME TURF (zones they own) and an ECONOMIC
    // benefit scaling with turf - Irish/heist payout, Russian/hit payout, Jamaican/
    // cheap drugs, Mafia/turf income + cheap laundering, Triad/cars+van+drop money,
    // Biker/drug sales. Clear a gang's whole home turf and they collapse: +10% permanent.
    internal static class Gangs
    {
        /// <summary>
        /// Bonus category ids. Each Def lists its categories in Cats, and Bonus(cat) sums over
        /// every gang that carries the given id.
        /// </summary>
        public const int Generic = 0, Heist = 1, Hit = 2, DrugSale = 3, Smuggling = 4, Turf = 5, Discount = 6, Launder = 7;

        public sealed class Def
        {
            /// <summary>
            /// Short leads the status line, and the first word of Benefit, split at a comma or
            /// space, becomes its uppercased tag.
            /// </summary>
            public string Name, Short, Benefit, Perk;
            public int[] Cats;
            public string[] Models, Native;
            /// <summary>
            /// Filled lazily by Models(g) with the entries of Models that load as valid; null until
            /// first use.
            /// </summary>
            public List<string> ValidModels;
        }

        /// <summary>
        /// Order matters: index 0..5 is the gang id used by every per-gang array, by NativeGang's
        /// island fallback and by Override values. Native names are lowercase and are compared
        /// exactly.
        /// </summary>
        public static readonly Def[] All = new Def[]
        {
            new Def { Name = "Irish Mob", Short = "Irish", Benefit = "heist payouts", Perk = "heist payouts", Cats = new int[]{ Heist },
                Models = new string[]{ "M_Y_GIRI_LO_01","M_Y_GIRI_LO_02","M_Y_GIRI_LO_03" },
                Native = new string[]{ "beachgate","beechwood city","firefly projects","schottler","south slopes","cerveza heights","charge island","east island city","meadow hills","meadows park","steinway","willis" } },
            new Def { Name = "Russian Bratva", Short = "Russian", Benefit = "hitman payouts", Perk = "hitman payouts", Cats = new int[]{ Hit },
                Models = new string[]{ "M_Y_GRUS_LO_01","M_Y_GRUS_LO_02","M_Y_GRUS_HI_02","M_M_GRU2_HI_01","M_M_GRU2_HI_02","M_Y_GRU2_LO_01" },
                Native = new string[]{ "boabo","downtown","east hook","firefly island","hove beach","outlook","rotterdam hill","francis international airport" } },
            new Def { Name = "Jamaican Posse", Short = "Jamaican", Benefit = "cheaper drugs from dealers", Perk = "cheaper drugs", Cats = new int[]{ Discount },
                Models = new string[]{ "M_Y_GJAM_LO_01","M_Y_GJAM_LO_02","M_M_GJAM_HI_01","M_M_GJAM_HI_02","M_M_GJAM_HI_03" },
                Native = new string[]{ "south bohan","boulevard","chase point","fortside","little bay","northern gardens","industrial","northwood" } },
            new Def { Name = "Italian Mafia", Short = "Mafia", Benefit = "turf + protection income, lower laundering cut", Perk = "turf income + cheap laundering", Cats = new int[]{ Turf, Launder },
                Models = new string[]{ "M_Y_GMAF_LO_01","M_Y_GMAF_LO_02","M_Y_GMAF_HI_01","M_Y_GMAF_HI_02" },
                Native = new string[]{ "little italy","lower easton","easton","the exchange","the meat quarter","city hall","suffolk","middle park east","middle park west","middle park","lancaster","lancet","varsity heights","westminster","hatton gardens","castle gardens","castle garden city" } },
            new Def { Name = "Triads", Short = "Triad", Benefit = "chop shop, export, van and drop pay", Perk = "chop/export/van/drop pay", Cats = new int[]{ Smuggling },
                Models = new string[]{ "M_M_GTRI_HI_01","M_M_GTRI_HI_02","M_Y_GTRI_LO_01","M_Y_GTRI_LO_02" },
                Native = new string[]{ "chinatown","east holland","north holland","presidents city","purgatory","star junction","the triangle","fishmarket north","fishmarket south","happiness island","colony island" } },
            new Def { Name = "Lost MC", Short = "Biker", Benefit = "drug sale payouts", Perk = "drug sale payouts", Cats = new int[]{ DrugSale },
                Models = new string[]{ "M_Y_GBIK_LO_01","M_Y_GBIK_LO_02","M_Y_GBIK_HI_01","M_Y_GBIK_HI_02","M_M_GBIK_LO_03","M_Y_GBIK02_LO_02" },
                Native = new string[]{ "alderney city","acter","acter industrial park","berchem","leftwood","normandy","port tudor","tudor","westdyke" } },
        };

        /// <summary>
        /// The zone bonus is min(Cap, PerZone * zones): 5 zones give 0.20, and 8 give 0.32, capped
        /// to 0.30. WipeBonus adds on top, so one gang can add at most 0.40.
        /// </summary>
        public const float PerZone = 0.04f;   // +4% per home zone they own
        public const float Cap = 0.30f;       // up to +30% from zones
        public const float WipeBonus = 0.10f; // +10%, permanent, once their whole home turf is gone

        // runtime state
        public static readonly int[] Zones = new int[6];
        /// <summary>
        /// Per gang, the count of its native zones taken, shown as n/Native.Length.
        /// </summary>
        public static readonly int[] NativeOwned = new int[6];
        public static readonly bool[] Wiped = new bool[6];
        // pressure score 0..10; 5 is neutral
        public static readonly float[] Power = new float[]{5f,5f,5f,5f,5f,5f};
        /// <summary>
        /// Out-of-range ids read as a neutral 5 and are ignored by PowerAdd, which clamps its
        /// result to 0..10.
        /// </summary>
        public static float PowerOf(int g) { return g >= 0 && g < Power.Length ? Power[g] : 5f; }
        public static void PowerAdd(int g, float d) { if (g >= 0 && g < Power.Length) Power[g] = Math.Max(0f, Math.Min(10f, Power[g] + d)); }
        // one quarter-step toward neutral per drift
        public static float PowerDriftOf(float p) { return p > 5.25f ? p - .25f : p < 4.75f ? p + .25f : 5f; }
        public static void PowerDrift() { for (int i = 0; i < Power.Length; i++) Power[i] = PowerDriftOf(Power[i]); }
        // consumers: buyout ±6% per point, war-need ±1, raid cadence ±30%
        public static float BuyoutPowerMul(int g) { return 1f + 0.06f * (PowerOf(g) - 5f); }
        /// <summary>
        /// Gives +1 at power 7 or more and -1 at power 3 or less.
        /// </summary>
        public static int WarNeedPowerDelta(int g) { float p = PowerOf(g); return p >= 7f ? 1 : p <= 3f ? -1 : 0; }
        /// <summary>
        /// Falls as power rises, clamped to 0.7..1.3: power 8 gives 0.82 and power 0 gives 1.3.
        /// </summary>
        public static float RaidIntervalMul(int g) { return Math.Max(.7f, Math.Min(1.3f, 1f - .06f * (PowerOf(g) - 5f))); }
        // optional per-zone override (zone name -> gang index), -1/absent = none
        public static readonly Dictionary<string, int> Override = new Dictionary<string, int>();

        // a gang's CURRENT home turf: its native zones with no override, plus zones taken
        // from other gangs via the override feature.
        public static List<string> ZonesOf(int g)
        {
            List<string> r = new List<string>();
            foreach (string n in All[g].Native)
            {
                int ov;
                // A native zone stays if it has no override, an override back to this gang or a
                // negative one. A zone overridden to another gang is lost.
                if (!Override.TryGetValue(n, out ov) || ov == g || ov < 0) r.Add(n);
            }
            // Then adds zones overridden to this gang from anywhere, skipping any already listed.
            foreach (KeyValuePair<string, int> kv in Override)
                if (kv.Value == g && !r.Contains(kv.Key)) r.Add(kv.Key);
            return r;
        }

        // which gang's HOME turf a zone name belongs to; otherwise by island, else 0
        public static int NativeGang(string zoneName, int island)
        {
            // A non-negative override wins first, then the native lists in table order. An
            // unlisted zone falls back by island number: 2 goes to the Jamaicans, 3 to the Mafia,
            // 4 to Lost MC and anything else to the Irish (0).
            string n = Boroughs.Norm(zoneName);
            int o; if (Override.TryGetValue(n, out o) && o >= 0) return o;
            for (int gi = 0; gi < All.Length; gi++)
                foreach (string h in All[gi].Native) if (h == n) return gi;
            switch (island) { case 2: return 2; case 3: return 3; case 4: return 5; }
            return 0;
        }

        /// <summary>
        /// Sums the zone and wipe bonus of every gang carrying cat, so gangs sharing a category
        /// stack. Example: Smuggling is only on the Triads, so with 5 zones and a wipe it is 0.20 +
        /// 0.10 = 0.30.
        /// </summary>
        public static float Bonus(int cat)
        {
            float total = 0f;
            for (int g = 0; g < All.Length; g++)
            {
                if (Array.IndexOf(All[g].Cats, cat) < 0) continue;
                if (Zones[g] > 0) total += Math.Min(Cap, PerZone * Zones[g]);
                if (Wiped[g]) total += WipeBonus;
            }
            return total;
        }
        // preview: bonus a gang would give with the given zone count (used before committing)
        public static float BonusFor(int g, int zones)
        {
            // Same formula as GangBonus, but with a zone count supplied by the caller instead of
            // Zones[g].
            float t = zones > 0 ? Math.Min(Cap, PerZone * zones) : 0f;
            return t + (Wiped[g] ? WipeBonus : 0f);
        }
        // total % bonus value a gang currently earns, for the status/report display
        public static float GangBonus(int g)
        {
            float t = Zones[g] > 0 ? Math.Min(Cap, PerZone * Zones[g]) : 0f;
            return t + (Wiped[g] ? WipeBonus : 0f);
        }

        /// <summary>
        /// Returns the gang's loadable models, falling back to Cfg.GangModels for an out-of-range
        /// id or when none load. The check runs once per Def; an empty result is cached too, so
        /// from then on the fallback is returned without rechecking.
        /// </summary>
        public static string[] Models(int g)
        {
            if (g < 0 || g >= All.Length) return Cfg.GangModels;
            Def d = All[g];
            if (d.ValidModels == null)
            {
                d.ValidModels = new List<string>();
                foreach (string m in d.Models)
                {
                    // A model that throws while loading is skipped like an invalid one.
                    try { if (new Model(m).isValid) d.ValidModels.Add(m); }
                    catch {}
                }
            }
            return d.ValidModels.Count > 0 ? d.ValidModels.ToArray() : Cfg.GangModels;
        }

        public static string Describe(int g)
        {
            Def d = All[g];
            // Example: Triads with 5 zones, not wiped and 3 native zones taken give "Triads: 5
            // zone(s) -> chop shop, export, van and drop pay +20%  [3/11 home turf taken]".
            return d.Name + ": " + Zones[g] + " zone(s) -> " + d.Benefit + " +" + ((int)Math.Round(GangBonus(g) * 100)) + "%"
                + (Wiped[g] ? " (WIPED OUT)" : "") + "  [" + NativeOwned[g] + "/" + d.Native.Length + " home turf taken]";
        }

        public static string StatusText()
        {
            StringBuilder sb = new StringBuilder();
            for (int g = 0; g < All.Length; g++)
            {
                // The first word of Benefit becomes the tag, so "heist payouts" gives HEIST and
                // "chop shop, export..." gives CHOP. A wiped gang shows WIPED instead of its
                // home-turf count.
                sb.Append(All[g].Short.ToUpper() + " " + Zones[g] + "Z +" + ((int)Math.Round(GangBonus(g) * 100)) + "% " + All[g].Benefit.Split(new char[]{',',' '})[0].ToUpper()
                    + (Wiped[g] ? " WIPED" : " HOME " + NativeOwned[g] + "/" + All[g].Native.Length) + ". ");
            }
            // Appends the Raids summary after all six gangs.
            sb.Append("TASK FORCE (SWAT+FBI): " + Raids.Count + " RAIDS, HOTTEST ZONE " + Raids.HotText() + ".");
            return sb.ToString();
        }
    }

    public class Extras : Script
    {
        private static readonly Keys KeyChop = Keys.N;
        private bool wasDead;
        /// <summary>
        /// Set when the wanted level reaches 4. While it is set, losing the police schedules a
        /// hitman strike.
        /// </summary>
        private bool bountyArmed;
        /// <summary>
        /// Car being stripped; null when no chop is pending.
        /// </summary>
        private Vehicle chopVeh;
        private int chopAt;
        /// <summary>
        /// Wanted level seen on the previous tick, used to spot the drop to zero.
        /// </summary>
        private int lastWanted;
        private readonly Random rng = new Random();
        /// <summary>
        /// Spawned hitmen still tracked; each is released once dead, expired or far away.
        /// </summary>
        private readonly List<Npc> hunters = new List<Npc>();
        /// <summary>
        /// Tick time of the scheduled hitman strike, or 0 when none is scheduled.
        /// </summary>
        private int strikeAt;
        private string lastErr;
        private int nextChopBlip;

        /// <summary>
        /// Blips this script created, keyed by the spot's truncated integer X,Y. A null value marks
        /// a spot whose blip failed, so it is not retried while the key is kept.
        /// </summary>
        private readonly Dictionary<string, Blip> chopBlips = new Dictionary<string, Blip>();

        public Extras()
        {
            Boot.Enter("Extras"); Interval = 500; Tick += OnTick; KeyDown += OnKeyDown; Boot.Done("Extras");
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                if (Ui.Owner != null) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                if (e.Key == KeyChop) StartChop(pl);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void UpdateChopBlips(Ped pl, int now)
        {
            // Runs at most once every 5 s.
            if (now < nextChopBlip) return;
            nextChopBlip = now + 5000;
            foreach (SpotPlace sp in Spots.Near("chop", pl.Position, 350f))
            {
                if (sp.Real) continue; // leave native garages to the game
                // The key truncates to whole units, so two spots inside the same unit cell share
                // one blip.
                string k = ((int)sp.Pos.X) + "," + ((int)sp.Pos.Y);
                if (chopBlips.ContainsKey(k)) continue;
                try
                {
                    Blip b = Blip.AddBlip(sp.Pos);
                    if (b != null) { b.Color = BlipColor.Orange; Util.NameBlip(b, "Chop shop"); }
                    chopBlips[k] = b;
                }
                catch { chopBlips[k] = null; }
            }
            // Drops blips more than 500 from the player. Blips are added within 350 but removed
            // only past 500, so one at the edge does not flicker. Distances use the truncated
            // coordinates parsed back from the key. Keys are collected first because the
            // dictionary cannot change while it is being enumerated.
            List<string> gone = null;
            foreach (KeyValuePair<string, Blip> kv in chopBlips)
            {
                string[] p = kv.Key.Split(',');
                float dx = float.Parse(p[0]) - pl.Position.X, dy = float.Parse(p[1]) - pl.Position.Y;
                if (dx * dx + dy * dy < 500f * 500f) continue;
                try { if (kv.Value != null) kv.Value.Delete(); } catch {}
                if (gone == null) gone = new List<string>();
                gone.Add(kv.Key);
            }
            if (gone != null) foreach (string k in gone) chopBlips.Remove(k);
        }

        /// <summary>
        /// Tick time until which a second N press confirms marking; 0 or a past time means no
        /// confirm is pending.
        /// </summary>
        private int markChopUntil;

        // "Chop/export here" - marks the player's current spot as a chop shop (ChopBook)
        // so chop/export works wherever you park. Two-press confirm
        // so a single mis-keyed N doesn't leave an orange blip.
        private bool MarkChopHere(Ped pl, string why)
        {
            // The first press opens a 6 s window and shows the reason plus the prompt. A press
            // inside the window closes it and marks through ChopBook.Mark, whose false result
            // means the place was already marked. Both paths return true.
            int now = Environment.TickCount;
            if (now < markChopUntil)
            {
                markChopUntil = 0;
                Ui.Msg(ChopBook.Mark(pl.Position)
                    ? "Marked as a chop shop (orange blip). Bring stolen cars here (N) or export cars (X)."
                    : "This place is already marked.");
                return true;
            }
            markChopUntil = now + 6000;
            Ui.Msg(why + " Press N again within 6 seconds to mark THIS place as a chop shop / export point.");
            return true;
        }

        private void StartChop(Ped pl)
        {
            // Outside a vehicle N goes to the marking flow. In a vehicle the checks run in order:
            // valid, not the protected car, not a gang no-sell car, not on the export list (those
            // go to X), and within 30 of a chop spot, else the marking flow. Unlike export, there
            // is no damage check.
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch {}
            if (!inVeh)
            {
                MarkChopHere(pl, "Chop shops take stolen cars: drive one here.");
                return;
            }
            Vehicle v = null;
            try { v = pl.CurrentVehicle; } catch {}
            if (!Compat.Ok(v)) return;
            if (Ui.ProtectedVehicle != null && v.Equals(Ui.ProtectedVehicle)) { Ui.Msg("That's your own car."); return; }
            if (Bus.IsNoSell(v)) { Ui.Msg("That car belongs to your gang - nobody pays for it."); return; }
            if (Bus.IsExportTarget != null && Bus.IsExportTarget(v)) { Ui.Msg("That car is on the export list - use X instead."); return; }
            if (!Spots.NearSpot("chop", v.Position, 30)) { if (MarkChopHere(pl, "No chop shop here.")) return; Ui.Msg("No chop shop here. Chop shops are the Pay 'n' Spray garages (map icons), Brucie's garage in East Hook, and places you mark yourself (F10)."); return; }
            // Stripping finishes 2 s later in UpdateChop.
            chopVeh = v; chopAt = Environment.TickCount + 2000;
            try { pl.Task.LeaveVehicle(); } catch {}
            Ui.Msg("Get out - they're stripping it.");
        }

        private void UpdateChop(Ped pl, int now)
        {
            // chopVeh is cleared before the checks so a failed finish is not retried. At the
            // finish the car must be within 18 of a chop spot, tighter than the 30 allowed at the
            // start. A car that has moved out ends the chop silently with no pay.
            if (chopVeh == null || now < chopAt) return;
            Vehicle v = chopVeh; chopVeh = null;
            if (!Compat.Ok(v)) return;
            bool stayed = false;
            try { stayed = pl.isInVehicle(); } catch {}
            if (stayed) { Ui.Msg("Chop cancelled - you stayed in the car."); return; }
            if (!Spots.NearSpot("chop", v.Position, 18)) return;
            // Pay is 1000 to 2499.
            int pay = 1000 + rng.Next(0, 1500);
            try { v.Delete(); } catch {}
            Bus.Earn(Player, pay, Gangs.Smuggling);
            Ui.Msg("Chopped: +$" + pay);
            // 10% chance of a report, which raises the wanted level to 1 only when the player has
            // none.
            if (rng.NextDouble() < 0.10 && Player.WantedLevel < 1) { Player.WantedLevel = 1; Ui.Msg("Someone reported the stolen car!"); }
        }

        private void UpdateBounty(Ped pl, int now)
        {
            // A wanted level of 4 or more arms the bounty and cancels any scheduled strike. Once
            // armed, the first tick where wanted drops from above zero to zero schedules a strike
            // 90000 to 239999 later. Returning to 4+ first resets it until the next escape; lower
            // levels do not cancel it.
            int w = Player.WantedLevel;
            if (w >= 4) { bountyArmed = true; strikeAt = 0; }
            if (bountyArmed && w == 0 && lastWanted > 0 && strikeAt == 0) strikeAt = now + rng.Next(90000, 240000);
            lastWanted = w;

            if (bountyArmed && strikeAt != 0 && now >= strikeAt)
            {
                // Disarming first means one escape gives one strike. Up to three hitmen are placed
                // through Ui.Around; a null spawn is skipped, and the message appears only if at
                // least one spawned.
                bountyArmed = false; strikeAt = 0;
                int ok = 0;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 sp = Ui.Around(pl.Position, rng, 35f, 50f);
                    Ped a = Util.SpawnHostile(sp, rng, Cfg.GangModels, i == 0 ? 1 : 0);
                    if (a == null) continue;
                    Util.Fight(a, pl);
                    // Each hitman is tracked for at most 150000.
                    hunters.Add(new Npc { P = a, Expire = now + 150000 });
                    ok++;
                }
                if (ok > 0) Ui.Msg("Someone put a bounty on you - hitmen are closing in!");
            }

            // release once dead, given up on or far away
            for (int i = hunters.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited. A hitman
                // farther than 220 from the player is released, and a still-valid one is handed
                // back with NoLongerNeeded.
                Npc a = hunters[i];
                if (!Compat.Ok(a.P) || Compat.Dead(a.P) || now > a.Expire || Ui.Dist(a.P.Position, pl.Position) > 220f)
                {
                    if (Compat.Ok(a.P)) { try { a.P.NoLongerNeeded(); } catch {} }
                    hunters.RemoveAt(i);
                }
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Extras");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                // Dying clears the armed bounty, any scheduled strike and a pending chop. While
                // dead nothing below runs, so hunters are not pruned until respawn.
                if (dead && !wasDead) { bountyArmed = false; strikeAt = 0; chopVeh = null; }
                wasDead = dead;
                if (dead) return;
                int now = Environment.TickCount;
                UpdateChopBlips(pl, now);
                UpdateChop(pl, now);
                UpdateBounty(pl, now);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void LogOnce(string s)
        {
            // Each script writes to its own log file, and an error identical to the last one is
            // dropped.
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Extras.log", s);
        }
    }
}
