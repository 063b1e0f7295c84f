/*
 * Once every 40 ms, samples the player's shooting flag, current weapon and that weapon's ammo, and
 * feeds them with the tick count to a ShotDetector. It then publishes to Bus the silencer state,
 * the weapon class, the hearing ranges for cops and civilians, and the tick of the latest shot.
 * When the detector reports a discharge, it also raises the ShotFired callback.
 */
using System;

using GTA;
using GTA.Native;

namespace GTA4Overhaul {
    // Reads the player's current weapon every tick and tells everything else
    // (Cops, Civilians, Gangs, bystander hostility) that a shot has just happened, and whether it was fired
    // with a suppressor on.
    public class ShotWatch : Script {
        /// <summary>
        /// Kept for the script's lifetime because it is fed one sample per tick, with
        /// Environment.TickCount as its clock.
        /// </summary>
        private readonly ShotDetector det = new ShotDetector();

        public ShotWatch() {
            Boot.Enter("ShotWatch");
            Interval = 40;
            Tick += OnTick;
            Boot.Done("ShotWatch");
        }

        void OnTick(object sender, EventArgs e) {
            Crumb.Set("T:ShotWatch");
            try {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool shooting = Compat.Shooting(pl);
                Weapon w = Weapon.Unarmed;
                try { w = pl.Weapons.CurrentType; } catch { }

                int wi = -1; int amm = 0;
                // wi stays -1 and amm 0 when the weapon is not in Loadout or the lookup throws, so
                // the detector still gets a sample.
                try { wi = Loadout.IndexOfType(w); if (wi >= 0) amm = Loadout.Ammo(pl, wi); } catch { }

                bool fired = det.Update(shooting, wi, amm, Environment.TickCount);
                // shot takes either the game's shooting flag or the detector's inferred discharge,
                // but only a detected discharge raises ShotFired.
                bool shot = shooting || fired;

                int cls = SilencerState.ClassOf(w);
                // In the TBOGT episode a weapon with a built-in suppressor counts as quiet even
                // when none is fitted.
                bool quiet = false; try { quiet = (Game.CurrentEpisode == GameEpisode.TBOGT && SilencerState.BuiltIn(w)) || SilencerState.IsFitted(w); } catch { }
                Bus.Silenced = quiet;
                Bus.WeaponClass = cls;
                float howCopsCanHear, howCiviliansCanHear;
                SilencerState.Hearing(cls, quiet, out howCopsCanHear, out howCiviliansCanHear);
                Bus.HearCops = howCopsCanHear;
                Bus.HearCivs = howCiviliansCanHear;

                // A stored 0, which TickCount can return when it wraps, is bumped to 1 so a real
                // shot is never recorded as zero.
                if (shot) { Bus.LastShotTick = Environment.TickCount; if (Bus.LastShotTick == 0) Bus.LastShotTick = 1; }
                if (fired && Bus.ShotFired != null) { try { Bus.ShotFired(w, cls, quiet); } catch { } }
            } catch { }
        }
    }
}
