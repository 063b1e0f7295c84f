using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    internal sealed class Row { public int Kind, Arg, Price; public string Label; }

    internal sealed class Npc
    {
        public Ped P;
        public Blip B;
        public int Expire;
        public int Tag = -1;
        public Vector3 Last; public int Hp = 100;
    }

    internal sealed class Witness
    {
        public Ped P; public Blip B;
        public int End;
        public string Crime;
        public int Stars;
        public bool Masked;
        public Vector3 ScenePos;
        public Suspect Susp;
        public float Scare;
        public float Radius;
        public bool Intimidated;
        public bool PaidOff;
        public int Paid;
    }

    internal sealed class Scene
    {
        public Vector3 Pos;
        public int Stars, At;
        public float Radius;
        public Blip B;
    }

    internal sealed class Body
    {
        public Ped P;
        public Vector3 Pos;
        public Vector3 ShooterPos;
        public int At;
        public int FoundAt;
        public bool Reported;
        public bool Sniped;
    }

    internal sealed class Suspect
    {
        public int Look;
        public Vehicle Veh; public int VehColor;
        public int Stars;
        public int Expires;
    }

    internal static class ExtraRules
    {
        public const int SniperTraitor = 3500;
        public const int SniperWitness = 1500;
        public const int SniperCourier = 2500;
        public const int ButcherInformant = 2200;
        public const int ButcherCutHit = 30;        // percent
        public const int ButcherCutCourier = 45;    // percent
        public const int ButcherOdds = 90;
        public const int TaxiCall = 100;
        public const int TaxiSkip = 100;
        public const int HeistCut = 40;

        public const float TaxiRideMph = 62f;
        public const float TaxiPickupMph = 62f;
        public const float TaxiArriveMetres = 40f;
        public const int TaxiOrderMs = 2500;
        public const int TaxiRelocateMs = 20000;

        public static int TaxiFare(float meters) { return 50 + (int)(Math.Max(0f, meters) / 10f); }

        // One row per tier, index tier-1 into all four.
        private static int T(int tier) { return Math.Max(1, Math.Min(4, tier)) - 1; }
        /// <summary>
        /// Tiers outside 1 to 4 are clamped through T, so tier 0 reads the tier 1 gate of 0 and
        /// tier 9 reads the tier 4 gate of 45.
        /// </summary>
        public static int HeistGate(int tier) { int[] g = { 0, 10, 25, 45 }; return g[T(tier)]; }
        /// <summary>
        /// Tier 2 borrows SniperWitness (1500) here and SniperTraitor (3500) in HeistMax, so
        /// changing either sniper constant also moves the store robbery payout range.
        /// </summary>
        public static int HeistMin(int tier) { int[] m = { 200, SniperWitness, 5000, 12000 }; return m[T(tier)]; }
        public static int HeistMax(int tier) { int[] m = { 500, SniperTraitor, 10000, 25000 }; return m[T(tier)]; }
        public static float HeistRepGain(int tier) { float[] g = { 2f, 3f, 5f, 8f }; return g[T(tier)]; }
        public static float HeistRepLoss(int tier) { float[] l = { 2f, 3f, 5f, 7f }; return l[T(tier)]; }
        /// <summary>
        /// Odds are the tier base plus a fifth of heistRep (truncated), plus 4 per idle crew member
        /// counting at most 3, plus bonus scaled to whole percent and rounded, then clamped to
        /// 20..92. Example: tier 3, rep 40, 5 idle crew, bonus 0.05 gives 52 + 8 + 12 + 5 = 77.
        /// </summary>
        public static int HeistOdds(int tier, float heistRep, int idleCrew, float bonus)
        {
            // The tier 4 base is HeistCut (40), so that constant also sets the convoy's starting
            // odds.
            int[] b = { 82, 68, 52, HeistCut };
            int odds = b[T(tier)] + (int)(heistRep * 0.2f) + 4 * Math.Min(3, Math.Max(0, idleCrew)) + (int)Math.Round(bonus * 100f);
            return Math.Max(20, Math.Min(92, odds));
        }
        public static string HeistName(int tier)
        {
            string[] n = { "Street hold-ups", "Store robbery", "Money truck", "VIP convoy" };
            return n[T(tier)];
        }
    }

    internal static class Cfg
    {
        public static readonly Keys KeyInteract = Keys.G;
        public static readonly Keys KeyMask = Keys.H;
        public static readonly Keys KeyWheel = Keys.Tab;
        public static readonly Keys KeyHolster = Keys.Z;
        public static readonly Keys KeyRespray = Keys.P;
        public static readonly Keys KeyContact = Keys.U;

        /// <summary>
        /// DrugName and DrugBase are parallel: entry i of one prices entry i of the other, so both
        /// must keep the same order and length.
        /// </summary>
        public static readonly string[] DrugName = { "Weed", "Ludes", "Acid", "Speed", "Coke", "Heroin" };
        public static readonly int[] DrugBase = { 40, 55, 85, 70, 230, 350 };
        /// <summary>
        /// CarLabel, CarModel and CarPrice are parallel by index in the same way; a car added to
        /// one must be added to all three.
        /// </summary>
        public static readonly string[] CarLabel = { "Feroci", "Sultan RS", "Comet", "Banshee", "Infernus", "Turismo" };
        public static readonly string[] CarModel = { "feroci", "sultanrs", "comet", "banshee", "infernus", "turismo" };
        public static readonly int[] CarPrice = { 12000, 30000, 50000, 80000, 105000, 125000 };

        public static readonly string[] DealerModels = { "M_Y_DRUG_01", "M_Y_GAFR_LO_01" };
        public const float SnipeRange = 70f;
        /// <summary>
        /// These names also seed the hash set in Compat.IsGangModel; the first one is shared with
        /// DealerModels.
        /// </summary>
        public static readonly string[] GangModels = {
            "M_Y_GAFR_LO_01", "M_Y_GALB_LO_01", "M_Y_GRUS_LO_01",
            "M_Y_GIRI_LO_01", "M_Y_GLAT_LO_01", "M_Y_GTRI_LO_01" };
        public static readonly string[] ShopModels = { "M_M_BUSINESS_02", "M_M_BUSINESS_03" };
        public const int BagCapacity = 40;
        public const int BagPrice = 250;
        public const float BulkFactor = 1.25f;
        public const float StreetPremiumMin = 1.1f;
        public const float StreetPremiumMax = 1.45f;
        public const float DealerSellFactor = 0.8f;
        public const float StreetAccept = 0.6f;

        public const float AmbushChanceStreet = 0.12f;
        public const float AmbushChanceDealer = 0.08f;
        public const int DealerVenueChance = 45;
        public const int ResprayPrice = 300;
        public const int RecoverPrice = 500;
        public const float CopSight = 32f;
        public const float CopSightDeal = 18f;
        public const int HealthPrice = 150;
        public const int ArmorPrice = 350;
        public const float WitnessRange = 30f;
        public const int CallMinMs = 8000, CallMaxMs = 12000;
        /// <summary>
        /// 8 * 60 * 1000 is 480000 ms, eight minutes.
        /// </summary>
        public const int RecognitionMemoryMs = 8 * 60 * 1000;
        public const int HiddenMaskedMs = 15000;
        public const int HiddenNormalMs = 40000;
    }

    /// <summary>
    /// Thin wrappers over native calls; most catch any exception and return a neutral value (false,
    /// 0, -1 or the input) so callers never see a native failure.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Null until the first IsGangModel call fills it.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> gangModelHashes;  // built once
        /// <summary>
        /// Written only when Spawn returns a ped, so these describe the most recent successful
        /// spawn.
        /// </summary>
        public static string LastSpawnModel;
        public static Ped LastSpawnPed;

        public static Parameter A(Ped p) { return (Parameter)p; }
        public static Parameter A(Vehicle v) { return (Parameter)v; }

        /// <summary>
        /// An exception from Exists is treated the same as a missing entity.
        /// </summary>
        public static bool Ok(Ped p) { try { return p != null && p.Exists(); } catch { return false; } }
        public static bool Ok(Vehicle v) { try { return v != null && v.Exists(); } catch { return false; } }
        public static bool Dead(Ped p) { try { return Function.Call<bool>("IS_CHAR_DEAD", A(p)); } catch { return false; } }
        /// <summary>
        /// Free aiming is tried first; if that call throws or returns false, lock-on targeting is
        /// checked instead.
        /// </summary>
        public static bool AimedAt(Player pl, Ped p)
        {
            try { if (Function.Call<bool>("IS_PLAYER_FREE_AIMING_AT_CHAR", (Parameter)pl, A(p))) return true; } catch { }
            try { return Function.Call<bool>("IS_PLAYER_TARGETTING_CHAR", (Parameter)pl, A(p)); } catch { return false; }
        }
        /// <summary>
        /// A lock-on counts even unarmed, but holding the aim key only counts while a weapon other
        /// than Unarmed is in hand.
        /// </summary>
        public static bool AimingNow(Player pl, Ped me)
        {
            if (Targetting(pl)) return true;
            try { return Armed(me) && Game.isGameKeyPressed(GameKey.Aim); } catch { return false; }
        }
        public static bool Targetting(Player pl) { try { return Function.Call<bool>("IS_PLAYER_TARGETTING_ANYTHING", (Parameter)pl); } catch { return false; } }
        public static bool Shooting(Ped p) { try { return Function.Call<bool>("IS_CHAR_SHOOTING", A(p)); } catch { return false; } }
        public static bool Spotted(Ped watcher, Ped target) { try { return Function.Call<bool>("HAS_CHAR_SPOTTED_CHAR", A(watcher), A(target)); } catch { return false; } }
        /// <summary>
        /// A ped found in Bus.Executed reports true whatever by is; only otherwise is the native
        /// damage check asked.
        /// </summary>
        public static bool DamagedBy(Ped victim, Ped by)
        {
            try
            {
                foreach (Ped b in Bus.Executed) { if (b != null && b.Equals(victim)) return true; }
                return Function.Call<bool>("HAS_CHAR_BEEN_DAMAGED_BY_CHAR", A(victim), A(by), (Parameter)false);
            }
            catch { return false; }
        }

        public static bool Armed(Ped p) { try { return p.Weapons.CurrentType != Weapon.Unarmed; } catch { return false; } }
        /// <summary>
        /// Only bat, pool cue and knife count as melee; every other weapon type returns false.
        /// </summary>
        public static bool IsMelee(Ped p)
        {
            try
            {
                switch (p.Weapons.CurrentType)
                {
                    case Weapon.Melee_BaseballBat: case Weapon.Melee_PoolCue: case Weapon.Melee_Knife: return true;
                    default: return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The Bus.IsNonCop veto runs first, then any ped type whose name contains "Cop" in any
        /// case counts.
        /// </summary>
        public static bool IsCop(Ped p)
        {
            try
            {
                if (Bus.IsNonCop(p))
                    return false;
                return p.PedType.ToString().IndexOf("Cop", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
        public static bool IsGangModel(Ped p)
        {
            try
            {
                // The set is assigned only after it is fully built, so if Gangs.All or
                // Gangs.Models throws, it stays null and the build is retried on the next call; a
                // single bad model name is skipped without stopping the rest.
                if (gangModelHashes == null)
                {
                    var hash = new HashSet<int>();
                    var all = new List<string>(Cfg.GangModels);
                    for (int i = 0; i < Gangs.All.Length; i++) all.AddRange(Gangs.Models(i));
                    foreach (string m in all)
                    {
                        try { Model md = new Model(m); if (md.isValid) hash.Add(md.Hash); } catch { }
                    }
                    gangModelHashes = hash;
                }
                return gangModelHashes.Contains(p.Model.Hash);
            }
            catch { return false; }
        }
        /// <summary>
        /// Unlike IsGangModel, this goes by the ped type name, not the model hash, so the two can
        /// disagree.
        /// </summary>
        public static bool IsGang(Ped p)
        {
            try { return p.PedType.ToString().IndexOf("Gang", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        // A hash of the outfit: drawable and texture of every component slot, never 0 for a readable ped.
        public static int Look(Ped p)
        {
            try
            {
                // Seed 17 and multiplier 31 fold 18 values (drawable and texture for slots 0 to
                // 8); int overflow wraps silently, so the order of slots matters to the result.
                int h = 17;
                for (int slot = 0; slot < 9; slot++)
                {
                    h = h * 31 + Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", A(p), (Parameter)slot);
                    h = h * 31 + Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", A(p), (Parameter)slot);
                }
                // Mapping 0 to 1 keeps 0 free to mean the outfit could not be read, as returned by
                // the catch.
                return h == 0 ? 1 : h;
            }
            catch { return 0; }
        }
        public static bool CarWrecked(Vehicle v) { try { return Function.Call<bool>("IS_CAR_DEAD", A(v)); } catch { return false; } }
        public static void MissionCar(Vehicle v) { try { v.isRequiredForMission = true; } catch { } }
        public static void Paint(Vehicle v, int c) { try { v.Color = new ColorIndex(c); } catch { } }
        /// <summary>
        /// Returns -1 when the colour cannot be read.
        /// </summary>
        public static int PaintOf(Vehicle v) { try { return v.Color.Index; } catch { return -1; } }
        /// <summary>
        /// Each native is in its own try so one failing step does not skip the rest; the
        /// stand-still lasts 600000 ms, ten minutes.
        /// </summary>
        public static void Stand(Ped p)
        {
            try { Function.Call("SET_BLOCKING_OF_NON_TEMPORARY_EVENTS", A(p), (Parameter)true); } catch { }
            try { Function.Call("TASK_STAND_STILL", A(p), (Parameter)600000); } catch { }
            try { Function.Call("SET_CHAR_KEEP_TASK", A(p), (Parameter)true); } catch { }
        }
        /// <summary>
        /// Same three-step pattern as Stand, with a phone task for ms milliseconds.
        /// </summary>
        public static void Phone(Ped p, int ms)
        {
            try { Function.Call("SET_BLOCKING_OF_NON_TEMPORARY_EVENTS", A(p), (Parameter)true); } catch { }
            try { Function.Call("TASK_USE_MOBILE_PHONE_TIMED", A(p), (Parameter)ms); } catch { }
            try { Function.Call("SET_CHAR_KEEP_TASK", A(p), (Parameter)true); } catch { }
        }
        public static void Wander(Ped p) { try { Function.Call("TASK_WANDER_STANDARD", A(p)); } catch { } }
        /// <summary>
        /// The Uzi ammo is set first, then Arm adds pistol ammo and holsters, so the ped ends with
        /// weapon 0 in hand rather than either gun.
        /// </summary>
        public static void ArmSmg(Ped p)
        {
            try { p.Weapons.Uzi.Ammo = 400; } catch { }
            Arm(p);
        }
        public static void Arm(Ped p)
        {
            try { p.Weapons.Glock.Ammo = 200; } catch { }
            Holster(p);
        }
        /// <summary>
        /// The native writes through an out pointer that is then read back; -1 means the read
        /// failed.
        /// </summary>
        public static int PropIndex(Ped p, int slot)
        {
            try
            {
                Pointer result = new Pointer(typeof(int));
                Function.Call("GET_CHAR_PROP_INDEX", A(p), (Parameter)slot, result);
                return (int)result;
            }
            catch { return -1; }
        }
        public static void Holster(Ped p) { try { Function.Call("SET_CURRENT_CHAR_WEAPON", A(p), (Parameter)0, (Parameter)true); } catch { } }
        // Selects the heaviest gun the ped has ammo for.
        public static void Draw(Ped p)
        {
            // Order is M4, AK47, both shotguns, MP5, Uzi, Desert Eagle, Glock; each check has its
            // own try, so a failing weapon moves on to the next, and with no ammo anywhere the
            // current weapon is left as it was.
            try { if (p.Weapons.AssaultRifle_M4.Ammo > 0) { p.Weapons.AssaultRifle_M4.Select(); return; } } catch { }
            try { if (p.Weapons.AssaultRifle_AK47.Ammo > 0) { p.Weapons.AssaultRifle_AK47.Select(); return; } } catch { }
            try { if (p.Weapons.BarettaShotgun.Ammo > 0) { p.Weapons.BarettaShotgun.Select(); return; } } catch { }
            try { if (p.Weapons.BasicShotgun.Ammo > 0) { p.Weapons.BasicShotgun.Select(); return; } } catch { }
            try { if (p.Weapons.MP5.Ammo > 0) { p.Weapons.MP5.Select(); return; } } catch { }
            try { if (p.Weapons.Uzi.Ammo > 0) { p.Weapons.Uzi.Select(); return; } } catch { }
            try { if (p.Weapons.DesertEagle.Ammo > 0) { p.Weapons.DesertEagle.Select(); return; } } catch { }
            try { if (p.Weapons.Glock.Ammo > 0) p.Weapons.Glock.Select(); } catch { }
        }

        /// <summary>
        /// Falls back to the given position unchanged.
        /// </summary>
        public static GTA.Vector3 Pavement(GTA.Vector3 v)
        {
            try { return GTA.World.GetNextPositionOnPavement(v); } catch { return v; }
        }

        // The two calling methods, for the spawn trace.
        private static string Who()
        {
            try
            {
                // Skipping two frames drops Who and Spawn itself, so the string names Spawn's
                // caller and that caller's caller, joined by " < "; with no frames it is empty.
                var st = new System.Diagnostics.StackTrace(2, false);
                string s = "";
                for (int i = 0; i < 2 && i < st.FrameCount; i++) s += (i > 0 ? " < " : "") + st.GetFrame(i).GetMethod().Name;
                return s;
            }
            catch { return "?"; }
        }
        /// <summary>
        /// Starting at a random index, each model is tried once in wrapping order, e.g. 3 models
        /// starting at 2 try 2, 0, 1. Invalid models are skipped and exceptions swallowed so the
        /// next model is tried; null comes back if the position is refused or every model fails. An
        /// empty array gives rng.Next(0) = 0, no loop pass and null.
        /// </summary>
        public static Ped Spawn(string[] models, Vector3 pos, Random rng)
        {
            Vector3 safe;
            if (!Util.SafeSpawnPos(pos, out safe))
            {
                Util.Trace("person refused: no street or ground near " + (int)pos.X + "," + (int)pos.Y + " (water, void, roof or air)");
                return null;
            }
            pos = safe;
            int start = rng.Next(models.Length);
            for (int i = 0; i < models.Length; i++)
            {
                try
                {
                    // The crumb is set before creation so a crash inside CreatePed leaves the
                    // model and callers recorded, and replaced by "CreatePed done" once creation
                    // returns.
                    Crumb.Set("CreatePed " + models[(start + i) % models.Length] + "  made by " + Who());
                    Model m = new Model(models[(start + i) % models.Length]);
                    if (!m.isValid)
                    {
                        Util.Trace("person refused: model '" + models[(start + i) % models.Length] + "' does not exist in this game");
                        continue;
                    }
                    Ped p = World.CreatePed(m, pos);
                    Crumb.Set("CreatePed done");
                    // A created ped that Ok rejects is not returned; the loop goes on to the next
                    // model.
                    if (Ok(p)) { LastSpawnModel = models[(start + i) % models.Length]; LastSpawnPed = p; return p; }
                }
                catch { }
            }
            return null;
        }
    }
}
