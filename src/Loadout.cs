/*
 * Wraps the game's per-weapon accessors behind one integer index, so other code can loop over
 * fifteen weapons instead of naming each one. Name and Class are parallel arrays, and every switch
 * below uses the same index order, so index 7 is the M4 everywhere, including Storage.Weapons
 * slots and trunk menu row ids. The per-weapon calls swallow exceptions and treat an unknown index
 * as absent, zero ammo or a no-op. CarriedInClass, CanCarry and Give combine those calls into the
 * carry-limit and ammo-transfer rules.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // The fifteen weapons the mod handles, by index, with their carry class.
    // Ammo is the weapon's total ammo as the game reports it.
    internal static class Loadout
    {
        /// <summary>
        /// Carry classes; these values index ClassName and the four per-class lists LoadoutMgr
        /// keeps.
        /// </summary>
        public const int Side = 0, Long = 1, Throw = 2, Melee = 3;

        public static readonly string[] Name = { "Glock", "Desert Eagle", "Uzi", "MP5", "Shotgun", "Combat shotgun",
            "AK-47", "M4", "Sniper rifle", "M40 sniper", "RPG", "Grenades", "Molotovs",
            "Baseball bat", "Knife" };
        /// <summary>
        /// Entry i gives the class of Name[i]: indices 0-3 are sidearms, 4-10 long guns, 11-12
        /// throwables and 13-14 melee. Adding a weapon means extending Name, Class and every switch
        /// together.
        /// </summary>
        public static readonly int[] Class = { Side, Side, Side, Side,
            Long, Long, Long, Long, Long, Long, Long,
            Throw, Throw, Melee, Melee };
        public static readonly string[] ClassName = { "sidearm", "long gun", "throwable", "melee" };

        public static int Count { get { return Name.Length; } }

        /// <summary>
        /// Every class gets 99 regardless of cls. That is more than any class holds (seven long
        /// guns at most), so the limit in CanCarry and Enforce is not reached by count alone.
        /// </summary>
        public static int Capacity(int cls) { return 99; }

        /// <summary>
        /// Any exception from the game wrapper, or an index outside 0-14, reports the weapon as not
        /// held.
        /// </summary>
        public static bool Has(Ped p, int i) { try { switch (i) {
            case 0: return p.Weapons.Glock.isPresent;
            case 1: return p.Weapons.DesertEagle.isPresent;
            case 2: return p.Weapons.Uzi.isPresent;
            case 3: return p.Weapons.MP5.isPresent;
            case 4: return p.Weapons.BasicShotgun.isPresent;
            case 5: return p.Weapons.BarettaShotgun.isPresent;
            case 6: return p.Weapons.AssaultRifle_AK47.isPresent;
            case 7: return p.Weapons.AssaultRifle_M4.isPresent;
            case 8: return p.Weapons.BasicSniperRifle.isPresent;
            case 9: return p.Weapons.SniperRifle_M40A1.isPresent;
            case 10: return p.Weapons.RocketLauncher.isPresent;
            case 11: return p.Weapons.Grenades.isPresent;
            case 12: return p.Weapons.MolotovCocktails.isPresent;
            case 13: return p.Weapons.BaseballBat.isPresent;
            case 14: return p.Weapons.Knife.isPresent;
        } } catch { } return false; }

        /// <summary>
        /// Returns the total the game reports; a failed read or an unknown index gives 0, which
        /// callers cannot tell apart from an empty weapon.
        /// </summary>
        public static int Ammo(Ped p, int i) { try { switch (i) {
            case 0: return p.Weapons.Glock.Ammo;
            case 1: return p.Weapons.DesertEagle.Ammo;
            case 2: return p.Weapons.Uzi.Ammo;
            case 3: return p.Weapons.MP5.Ammo;
            case 4: return p.Weapons.BasicShotgun.Ammo;
            case 5: return p.Weapons.BarettaShotgun.Ammo;
            case 6: return p.Weapons.AssaultRifle_AK47.Ammo;
            case 7: return p.Weapons.AssaultRifle_M4.Ammo;
            case 8: return p.Weapons.BasicSniperRifle.Ammo;
            case 9: return p.Weapons.SniperRifle_M40A1.Ammo;
            case 10: return p.Weapons.RocketLauncher.Ammo;
            case 11: return p.Weapons.Grenades.Ammo;
            case 12: return p.Weapons.MolotovCocktails.Ammo;
            case 13: return p.Weapons.BaseballBat.Ammo;
            case 14: return p.Weapons.Knife.Ammo;
        } } catch { } return 0; }

        /// <summary>
        /// Sets the absolute total rather than adding to it; failures and unknown indices are
        /// dropped silently.
        /// </summary>
        public static void SetAmmo(Ped p, int i, int a) { try { switch (i) {
            case 0: p.Weapons.Glock.Ammo = a; break;
            case 1: p.Weapons.DesertEagle.Ammo = a; break;
            case 2: p.Weapons.Uzi.Ammo = a; break;
            case 3: p.Weapons.MP5.Ammo = a; break;
            case 4: p.Weapons.BasicShotgun.Ammo = a; break;
            case 5: p.Weapons.BarettaShotgun.Ammo = a; break;
            case 6: p.Weapons.AssaultRifle_AK47.Ammo = a; break;
            case 7: p.Weapons.AssaultRifle_M4.Ammo = a; break;
            case 8: p.Weapons.BasicSniperRifle.Ammo = a; break;
            case 9: p.Weapons.SniperRifle_M40A1.Ammo = a; break;
            case 10: p.Weapons.RocketLauncher.Ammo = a; break;
            case 11: p.Weapons.Grenades.Ammo = a; break;
            case 12: p.Weapons.MolotovCocktails.Ammo = a; break;
            case 13: p.Weapons.BaseballBat.Ammo = a; break;
            case 14: p.Weapons.Knife.Ammo = a; break;
        } } catch { } }

        /// <summary>
        /// Takes the weapon from the ped; callers read Ammo first because the count is not kept
        /// anywhere here.
        /// </summary>
        public static void Remove(Ped p, int i) { try { switch (i) {
            case 0: p.Weapons.Glock.Remove(); break;
            case 1: p.Weapons.DesertEagle.Remove(); break;
            case 2: p.Weapons.Uzi.Remove(); break;
            case 3: p.Weapons.MP5.Remove(); break;
            case 4: p.Weapons.BasicShotgun.Remove(); break;
            case 5: p.Weapons.BarettaShotgun.Remove(); break;
            case 6: p.Weapons.AssaultRifle_AK47.Remove(); break;
            case 7: p.Weapons.AssaultRifle_M4.Remove(); break;
            case 8: p.Weapons.BasicSniperRifle.Remove(); break;
            case 9: p.Weapons.SniperRifle_M40A1.Remove(); break;
            case 10: p.Weapons.RocketLauncher.Remove(); break;
            case 11: p.Weapons.Grenades.Remove(); break;
            case 12: p.Weapons.MolotovCocktails.Remove(); break;
            case 13: p.Weapons.BaseballBat.Remove(); break;
            case 14: p.Weapons.Knife.Remove(); break;
        } } catch { } }

        /// <summary>
        /// Makes the weapon the ped's current one, with the same silent handling of failures.
        /// </summary>
        public static void Select(Ped p, int i) { try { switch (i) {
            case 0: p.Weapons.Glock.Select(); break;
            case 1: p.Weapons.DesertEagle.Select(); break;
            case 2: p.Weapons.Uzi.Select(); break;
            case 3: p.Weapons.MP5.Select(); break;
            case 4: p.Weapons.BasicShotgun.Select(); break;
            case 5: p.Weapons.BarettaShotgun.Select(); break;
            case 6: p.Weapons.AssaultRifle_AK47.Select(); break;
            case 7: p.Weapons.AssaultRifle_M4.Select(); break;
            case 8: p.Weapons.BasicSniperRifle.Select(); break;
            case 9: p.Weapons.SniperRifle_M40A1.Select(); break;
            case 10: p.Weapons.RocketLauncher.Select(); break;
            case 11: p.Weapons.Grenades.Select(); break;
            case 12: p.Weapons.MolotovCocktails.Select(); break;
            case 13: p.Weapons.BaseballBat.Select(); break;
            case 14: p.Weapons.Knife.Select(); break;
        } } catch { } }

        // Map a raw GTA weapon type back to this catalog's index. -1 for anything else,
        // the melee weapons included.
        public static int IndexOfType(Weapon w)
        {
            // Return values must match the Name order; for example Weapon.Rifle_M4 gives 7, the M4
            // entry.
            switch (w)
            {
                case Weapon.Handgun_Glock: return 0;
                case Weapon.Handgun_DesertEagle: return 1;
                case Weapon.SMG_Uzi: return 2;
                case Weapon.SMG_MP5: return 3;
                case Weapon.Shotgun_Basic: return 4;
                case Weapon.Shotgun_Baretta: return 5;
                case Weapon.Rifle_AK47: return 6;
                case Weapon.Rifle_M4: return 7;
                case Weapon.SniperRifle_Basic: return 8;
                case Weapon.SniperRifle_M40A1: return 9;
                case Weapon.Heavy_RocketLauncher: return 10;
                case Weapon.Thrown_Grenade: return 11;
                case Weapon.Thrown_Molotov: return 12;
                default: return -1;
            }
        }

        /// <summary>
        /// Counts held catalog weapons of one class, making one Has query per weapon in that class;
        /// a ped with the Glock and the Uzi gives 2 for Side.
        /// </summary>
        public static int CarriedInClass(Ped p, int cls) { int n = 0;
            for (int i = 0; i < Count; i++) if (Class[i] == cls && Has(p, i)) n++; return n; }

        /// <summary>
        /// A weapon already held always passes, since Give then only adds ammo; otherwise the class
        /// count must be below Capacity.
        /// </summary>
        public static bool CanCarry(Ped p, int i) { return Has(p, i) || CarriedInClass(p, Class[i]) < Capacity(Class[i]); }

        /// <summary>
        /// Reads the current total and writes back the sum, so a transfer of 60 onto 30 already
        /// held sets 90.
        /// </summary>
        public static void Give(Ped p, int i, int ammo) { SetAmmo(p, i, Ammo(p, i) + ammo); }
    }
}
