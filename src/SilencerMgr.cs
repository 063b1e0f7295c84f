/*
 * Ties the owned silencers tracked by SilencerState to a visible prop on the player's right hand
 * and to silenced shot sounds. Every 150 ms OnTick decides whether the held weapon should show a
 * prop: it must be fitted and drawn, the player must not be in a vehicle, and it must not be
 * hidden while aiming. OnTick reattaches the prop whenever the weapon or the aiming pose changes,
 * and the placement comes from FitFor. The L and F8 keys reach ToggleFit and the fitting menu
 * through OnKeyDown, while Ui.Owner decides which script gets keys. Menu edits change cached
 * FitData objects in place, and SaveSettings writes them when the menu closes. Shots come in
 * through Bus.ShotFired and play through SoundBank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    /// <summary>
    /// The silencer is a physical item now. Press L while holding a pistol, SMG, assault rifle or sniper
    /// to take the silencer out of your pocket and fit it; press L again to take it off and put it back.
    /// A fitted silencer shows as a prop held at the right hand and plays silenced shot sounds. Buy spares
    /// at a weapon dealer or the gun shop (T). F8 opens a menu to line the prop up per weapon and pose and
    /// to set the sounds and their volume (saved to GTA4Silencers.txt).
    /// </summary>
    public class SilencerMgr : Script
    {
        /// <summary>
        /// Both keys are compared with the key after Ui.Pad has mapped it, and only while no other
        /// menu owns Ui.
        /// </summary>
        const Keys KeyFit = Keys.L;
        const Keys KeyMenu = Keys.F8;

        // ---------------------------------------------------------------- fitting --

        // Saved per weapon (GTA4Silencers.txt) so the menu only has to be done once per gun.
        // Each barrel direction preset is the model axis the silencer is pushed out along, plus the
        // rotation that turns the prop onto that axis.
        static readonly string[] AxisName = { "+Y", "-Y", "+X", "-X", "+Z", "-Z" };
        /// <summary>
        /// Unit vectors indexed like AxisName and AxisRot. Preset scales one by the barrel length,
        /// so axis 2 (+X) on the AK47 gives an offset of (0.60, 0, 0).
        /// </summary>
        static readonly float[][] AxisDir = {
            new float[] { 0, 1, 0 },
            new float[] { 0, -1, 0 },
            new float[] { 1, 0, 0 },
            new float[] { -1, 0, 0 },
            new float[] { 0, 0, 1 },
            new float[] { 0, 0, -1 }
        };
        /// <summary>
        /// Euler angles in degrees as Rx, Ry, Rz for each axis index, copied straight into FitData.
        /// Index 0 (+Y) needs no turn, and -Y is a half turn about Z.
        /// </summary>
        static readonly float[][] AxisRot = {
            new float[] { 0, 0, 0 },
            new float[] { 0, 0, 180 },
            new float[] { 0, 0, -90 },
            new float[] { 0, 0, 90 },
            new float[] { -90, 0, 0 },
            new float[] { 90, 0, 0 }
        };

        /// <summary>Rough barrel length, so a preset can push the silencer out to the muzzle.</summary>
        static float BarrelLen(Weapon w)
        {
            // Values are in metres. Any weapon not listed here, such as Episodic_12 or the
            // shotguns, gets 0.20.
            switch (w)
            {
                case Weapon.Handgun_Glock:         return 0.115f;
                case Weapon.Handgun_DesertEagle:   return 0.14f;
                case Weapon.Episodic_9:            return 0.13f;
                case Weapon.SMG_Uzi:               return 0.20f;
                case Weapon.SMG_MP5:               return 0.26f;
                case Weapon.Episodic_13:           return 0.22f;
                case Weapon.Rifle_AK47:            return 0.60f;
                case Weapon.Rifle_M4:              return 0.55f;
                case Weapon.Episodic_14:           return 0.68f;
                case Weapon.SniperRifle_Basic:     return 0.75f;
                case Weapon.SniperRifle_M40A1:     return 0.85f;
                case Weapon.Episodic_15:           return 0.80f;
                default:                           return 0.20f;
            }
        }

        /// <summary>
        /// Builds a new FitData with no saved state: the offset is the axis direction times the
        /// barrel length, and the rotation is that axis's preset. For example, the Glock on axis 1
        /// (-Y) gives Y = -0.115 and Rz = 180. The axis must be 0..5 because it indexes both
        /// arrays.
        /// </summary>
        SilencerMgr.FitData Preset(Weapon w, int axis)
        {
            float a = BarrelLen(w);
            float[] d = AxisDir[axis];
            float[] r = AxisRot[axis];
            var fp = new SilencerMgr.FitData();
            fp.Axis = axis;
            fp.X = d[0] * a;
            fp.Y = d[1] * a;
            fp.Z = d[2] * a;
            fp.Rx = r[0];
            fp.Ry = r[1];
            fp.Rz = r[2];
            return fp;
        }

        /// <summary>
        /// Keyed by FitKey. FitFor returns the stored object itself, and Adjust changes its fields
        /// in place, so menu edits land in this dictionary without being stored again.
        /// </summary>
        readonly Dictionary<int, FitData> fits = new Dictionary<int, FitData>();

        /// <summary>
        /// SilencerState reads and writes the same file, and each side keeps the other's lines.
        /// </summary>
        static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Silencers.txt"); } }

        /// <summary>
        /// Offset in metres and rotation in degrees relative to the right hand bone, plus the index
        /// of the last preset chosen in the menu.
        /// </summary>
        sealed class FitData
        {
            public float X, Y, Z, Rx, Ry, Rz;
            public int Axis;
        }

        /// <summary>
        /// Reads key=value lines: model.&lt;class&gt;, hide, sounds, volume and off.&lt;key&gt;.
        /// Lines without '=' and any other keys are skipped. An exception, such as a bad number,
        /// stops the loop, keeps what was already read and is logged once.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    if (k.StartsWith("model."))
                    {
                        // Unknown class names give 0, so their lines are dropped. An empty value
                        // keeps the built-in model name.
                        int c = ClassFromName(k.Substring(6));
                        if (c > 0 && v.Length > 0) models[c] = v;
                    }
                    else if (k == "hide") hideWhileAiming = v == "1";
                    else if (k == "sounds") playSounds = v != "0";
                    else if (k == "volume") { int vol; if (int.TryParse(v, out vol)) volume = Math.Max(0, Math.Min(100, vol)); }
                    else if (k.StartsWith("off."))
                    {
                        // Fields are X;Y;Z;Rx;Ry;Rz;Axis in the order SaveSettings writes them,
                        // and a line with fewer than seven is skipped.
                        string[] p = v.Split(';');
                        if (p.Length < 7) continue;
                        // The number after "off." is the full FitKey, so relaxed-pose entries come
                        // back under their +100000 key.
                        fits[int.Parse(k.Substring(4))] = new FitData
                        {
                            X = Ui.P(p[0]), Y = Ui.P(p[1]), Z = Ui.P(p[2]),
                            Rx = Ui.P(p[3]), Ry = Ui.P(p[4]), Rz = Ui.P(p[5]),
                            Axis = int.Parse(p[6])
                        };
                    }
                }
            }
            catch (Exception e) { LogOnce(e.ToString()); }
        }

        /// <summary>
        /// Case-insensitive inverse of the names SaveSettings writes.
        /// </summary>
        static int ClassFromName(string n)
        {
            switch (n.ToLowerInvariant())
            {
                case "pistol": return SilencerState.Pistol;
                case "smg":    return SilencerState.Smg;
                case "ar":     return SilencerState.Ar;
                case "sniper": return SilencerState.Sniper;
                default:       return 0;
            }
        }

        /// <summary>
        /// First lets SilencerState write its stock= and fit= lines. It then rereads the file,
        /// drops only this class's own keys and appends fresh values, so the lines written a moment
        /// before survive. Errors are logged once.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                SilencerState.Save();
                var lines = new List<string>();
                if (File.Exists(SavePath))
                    foreach (string l in File.ReadAllLines(SavePath))
                        if (!l.StartsWith("model.") && !l.StartsWith("hide=") && !l.StartsWith("sounds=") && !l.StartsWith("volume=") && !l.StartsWith("off.")) lines.Add(l);
                // Indexed like the class constants. Slot 0 is never written, so models[1..4] are
                // saved under pistol..sniper.
                string[] names = { "", "pistol", "smg", "ar", "sniper" };
                for (int c = 1; c <= 4; c++) lines.Add("model." + names[c] + "=" + models[c]);
                lines.Add("hide=" + (hideWhileAiming ? "1" : "0"));
                lines.Add("sounds=" + (playSounds ? "1" : "0"));
                lines.Add("volume=" + volume);
                // Every cached fit is written, including those FitFor only generated and the menu
                // never touched.
                foreach (var pair in fits)
                    lines.Add("off." + pair.Key + "=" + string.Join(";", new[]
                    {
                        Ui.F(pair.Value.X), Ui.F(pair.Value.Y), Ui.F(pair.Value.Z),
                        Ui.F(pair.Value.Rx), Ui.F(pair.Value.Ry), Ui.F(pair.Value.Rz),
                        pair.Value.Axis.ToString()
                    }));
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch (Exception e) { LogOnce(e.ToString()); }
        }

        /// <summary>Offsets settled in game for the relaxed pose, one per class on an anchor weapon. Other weapons
        /// in that class are shifted by their barrel length difference to the anchor. Returns null for a class
        /// without one, so the caller falls back to another fit.</summary>
        static FitData TunedRelaxed(Weapon w)
        {
            Weapon anchor; FitData t;
            switch (SilencerState.ClassOf(w))
            {
                // Each case builds a new FitData, so the cache owns its own copy.
                case SilencerState.Pistol:   anchor = Weapon.Handgun_Glock; t = new FitData { X = 0.2559999f, Y = 0.0040f, Z = 0.0550f, Rx = 89.6f, Ry = -4.7f, Rz = 0, Axis = 5 }; break;
                case SilencerState.Smg:      anchor = Weapon.SMG_Uzi; t = new FitData { X = 0.2080f, Y = 0.0030f, Z = 0.0760f, Rx = 90.0f, Ry = -7.9f, Rz = -3.5f, Axis = 5 }; break;
                case SilencerState.Ar:       anchor = Weapon.Rifle_AK47; t = new FitData { X = 0.6930f, Y = 0.0105f, Z = 0.0325f, Rx = -0.15f, Ry = 0.9f, Rz = -89.65f, Axis = 2 }; break;
                case SilencerState.Sniper:   anchor = Weapon.SniperRifle_Basic; t = new FitData { X = 0.7620f, Y = 0.0060f, Z = 0.0210f, Rx = -0.05f, Ry = 18.2f, Rz = -89.5f, Axis = 2 }; break;
                default: return null;
            }
            // Only X is shifted. For the Desert Eagle, the Glock's X grows by 0.14 - 0.115 =
            // 0.025, to about 0.281.
            if (w != anchor) t.X += BarrelLen(w) - BarrelLen(anchor);
            return t;
        }

        /// <summary>The relaxed pose is filed under its own key, apart from the aiming pose.</summary>
        int FitKey(Weapon w) { return (int)w + (relaxedNow ? 100000 : 0); }

        /// <summary>
        /// Lookup order: first the saved entry for the current pose's key. In the relaxed pose it
        /// then tries the tuned class offset, and next a copy of the aiming-pose entry, copied so
        /// editing one pose does not move the other. Last comes preset axis 0. Whatever is picked
        /// is cached under the current key, so every later call and menu edit sees the same object.
        /// </summary>
        FitData FitFor(Weapon w)
        {
            FitData fp;
            if (!fits.TryGetValue(FitKey(w), out fp))
            {
                FitData fpF;
                FitData tuned = relaxedNow ? TunedRelaxed(w) : null;
                if (tuned != null) fp = tuned;
                else if (relaxedNow && fits.TryGetValue((int)w, out fpF))
                    fp = new FitData { X = fpF.X, Y = fpF.Y, Z = fpF.Z, Rx = fpF.Rx, Ry = fpF.Ry, Rz = fpF.Rz, Axis = fpF.Axis };
                else
                    fp = Preset(w, 0);
                fits[FitKey(w)] = fp;
            }
            return fp;
        }

        // ---------------------------------------------------------------- prop --

        GTA.Object prop;
        /// <summary>
        /// -999 means not resolved yet. Any other value is the weapon whose attach was tried,
        /// whether or not a prop appeared, and OnTick does not try again until the weapon changes
        /// or this is reset to -999.
        /// </summary>
        int propWeapon = -999;
        /// <summary>
        /// Tick count before which no new attach is tried. Setting it to 0 allows an attach on the
        /// next tick.
        /// </summary>
        int nextTry;

        /// <summary>The model used for each class of silencer.</summary>
        readonly string[] models = { "", "ov_sil_pistol", "ov_sil_smg", "ov_sil_ar", "ov_sil_sniper", "" };

        /// <summary>
        /// Errors while deleting are ignored. Resetting propWeapon lets the next tick attach again.
        /// </summary>
        void RemoveProp()
        {
            if (prop != null) { try { prop.Delete(); } catch { } }
            prop = null;
            propWeapon = -999;
        }

        private void AttachProp(Ped pl, Weapon w)
        {
            int cls = SilencerState.ClassOf(w);
            string slug = cls >= 1 && cls <= 4 ? models[cls] : null;
            // A class without a model name, or a weapon outside classes 1..4, counts as resolved
            // with no prop.
            if (string.IsNullOrEmpty(slug)) { propWeapon = (int)w; return; }
            try
            {
                var m = new Model(slug);
                if (!m.isValid)
                {
                    // Model not installed: keep the silencer applied, mark this weapon as resolved so it is
                    // not retried, and say so once.
                    if (!warnedModel) { warnedModel = true; Game.DisplayText("The silencer prop '" + slug + "' is not installed in the game yet (Blender/ADD_NEW_PROPS.md). The silencer works, you just don't see it.", 7000); }
                    propWeapon = (int)w;
                    return;
                }
                // The object is created at the player's position and then attached to the right
                // hand bone with the offsets for the current pose.
                prop = World.CreateObject(m, pl.Position);
                if (prop == null || !prop.Exists()) { prop = null; propWeapon = (int)w; return; }
                try { Function.Call("SET_OBJECT_COLLISION", prop, false); } catch { }
                var fp = FitFor(w);
                prop.AttachToPed(pl, Bone.RightHand, new Vector3(fp.X, fp.Y, fp.Z), new Vector3(fp.Rx, fp.Ry, fp.Rz));
                propWeapon = (int)w;
            }
            catch (Exception e) { LogOnce(e.ToString()); RemoveProp(); propWeapon = (int)w; }
        }

        // ---------------------------------------------------------------- tick --

        bool Menu { get { return Ui.Owner == "silencer"; } }

        /// <summary>
        /// The checks run in order: player state, feature switch, death, then the prop, then the
        /// menu. Any exception is logged once, and the tick ends there.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Silencer");
            try
            {
                Ped pl = Player.Character;
                // If another script took Ui.Owner, leftover rows are cleared, and CloseMenu also
                // saves.
                if (!Menu && menu.Rows.Count > 0) CloseMenu();
                if (!Compat.Ok(pl)) { RemoveProp(); return; }

                if (!Switches.On("SilencerProp"))
                {
                    if (prop != null || propWeapon != -999) RemoveProp();
                    return;
                }

                bool dead = Compat.Dead(pl);
                // Acts only on the tick on which the player dies, not on every tick while dead.
                if (dead && !wasDead)
                {
                    RemoveProp();
                    if (Menu) CloseMenu();
                }
                wasDead = dead;
                if (dead) return;

                int now = Environment.TickCount;
                Weapon w = Weapon.Unarmed;
                try { w = pl.Weapons.CurrentType; } catch { }
                // CanFit keeps the built-in suppressed SMG and unsupported classes from ever
                // counting as fitted.
                bool fitted = SilencerState.CanFit(w) && SilencerState.IsFitted(w);

                // The relaxed and the aiming pose keep separate offsets, so the prop is refitted when the
                // player lifts or lowers their gun.
                bool drawn = Compat.Armed(pl) || Bus.WeaponOut || Compat.Targetting(Player) || Bus.Shooting();
                bool mounted = false;
                try { mounted = pl.isInVehicle(); } catch { }
                // Hiding is skipped while the menu is open, so the prop stays visible while it is
                // being lined up.
                bool hideAim = hideWhileAiming && Compat.Targetting(Player) && !Menu;
                bool want = fitted && drawn && !mounted && !hideAim;

                bool relaxed = !Compat.Targetting(Player);
                // Changing pose invalidates the attachment and the retry wait, so the next step
                // reattaches at once with the other pose's offsets.
                if (relaxed != relaxedNow) { relaxedNow = relaxed; propWeapon = -999; nextTry = 0; }

                if (!want)
                {
                    if (prop != null || propWeapon != -999) RemoveProp();
                }
                else if (propWeapon != (int)w || prop != null && !prop.Exists())
                {
                    // Throttled to one try per 400 ms. An attach at 10000 allows the next at
                    // 10400, which with the 150 ms interval is the third tick after.
                    if (now >= nextTry)
                    {
                        nextTry = now + 400;
                        RemoveProp();
                        AttachProp(pl, w);
                    }
                }

                // Closes the menu if the silencer came off, or the weapon changed, while the menu
                // was open.
                if (Menu && !fitted)
                {
                    Ui.Msg("Hold a weapon with a silencer fitted to use the fitting menu.");
                    CloseMenu();
                }
                // Rebuilt on every tick, so the pose label and values follow the live state.
                if (Menu) Rebuild(w);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        bool hideWhileAiming;

        // -------------------------------------------------------------- fitting --

        /// <summary>Press L: fit the silencer to the gun in your hand (one comes out of the pocket) or take it off (one goes back).</summary>
        void ToggleFit()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            Weapon w = Weapon.Unarmed;
            try { w = pl.Weapons.CurrentType; } catch { }
            // Other and Shotgun are refused here. The built-in suppressed SMG passes this check
            // and gets its message from Fit.
            if (SilencerState.ClassOf(w) == 0 || SilencerState.ClassOf(w) == SilencerState.Shotgun || w == Weapon.Unarmed)
            { Ui.Msg("Hold a pistol, SMG, assault rifle or sniper rifle first."); return; }

            string why;
            if (SilencerState.IsFitted(w))
            {
                // The stock shown is the count after this silencer went back into it.
                if (SilencerState.Unfit(w, out why)) { RemoveProp(); if (playSounds) Play("silencer_off.wav", false); Ui.Msg("Silencer taken off - it is back in your pocket (" + SilencerState.Stock[SilencerState.ClassOf(w)] + ")."); }
                else Ui.Msg(why);
            }
            else
            {
                if (SilencerState.Fit(w, out why))
                {
                    if (playSounds) Play("silencer_fit.wav", false);
                    // With silenced set, a pistol gives 110 × 0.2 = 22 m for cops.
                    SilencerState.Hearing(SilencerState.ClassOf(w), true, out float copsHear, out _);
                    Ui.Msg("Silencer fitted. Shots now carry only " + ((int)copsHear).ToString() + " m for cops - press L again to take it off. F8 lines the model up.");
                    propWeapon = -999; // re-attach the fitted model
                }
                else Ui.Msg(why);
            }
        }

        /// <summary>
        /// Opens only if no script owns Ui input and a fitted silencer is on the held weapon.
        /// </summary>
        void OpenMenu()
        {
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            Weapon w = Weapon.Unarmed;
            try { w = pl.Weapons.CurrentType; } catch { }
            if (!SilencerState.CanFit(w) || !SilencerState.IsFitted(w))
            { Ui.Msg("Hold a weapon with a silencer fitted (L) and take it out first."); return; }
            Ui.Owner = "silencer";
            menu.Sel = 0;
            Rebuild(w);
        }

        /// <summary>
        /// Ownership is released only if this script holds it. Every close path saves, including
        /// the closes OnTick makes on death or loss of ownership.
        /// </summary>
        void CloseMenu()
        {
            if (Ui.Owner == "silencer") Ui.Owner = null;
            menu.Clear();
            SaveSettings();
        }

        /// <summary>
        /// Invariant culture keeps the decimal point. For example, 0.0035 shows as "+0.0035 m", and
        /// negative values keep their own minus sign.
        /// </summary>
        static string M(float v) { return (v >= 0 ? "+" : "") + v.ToString("0.0000", CultureInfo.InvariantCulture) + " m"; }
        static string D(float v) { return (v >= 0 ? "+" : "") + v.ToString("0.000", CultureInfo.InvariantCulture) + " deg"; }

        readonly MenuState menu = new MenuState();

        /// <summary>
        /// Row ids are not positions: ids 10 and 11 are added before 9, so "Save and close" comes
        /// last. Key handling acts on ids.
        /// </summary>
        void Rebuild(Weapon cur)
        {
            FitData f = FitFor(cur);
            int sel = menu.Sel;
            menu.Clear();
            menu.Title = "SILENCER FIT - " + SilencerState.ClassName[SilencerState.ClassOf(cur)] + " - " + (relaxedNow ? "RELAXED pose (hold aim for the aiming pose)" : "AIMING pose") + "   (4/6 = move, 1/3 = fine)";
            menu.Add(0, "Barrel direction preset: " + AxisName[f.Axis] + "   (4/6 or 5 = next; sets offset + rotation)");
            menu.Add(1, "Along X: " + M(f.X));
            menu.Add(2, "Along Y: " + M(f.Y));
            menu.Add(3, "Along Z: " + M(f.Z));
            menu.Add(4, "Rotate X: " + D(f.Rx));
            menu.Add(5, "Rotate Y: " + D(f.Ry));
            menu.Add(6, "Rotate Z: " + D(f.Rz));
            menu.Add(7, "Hide while aiming: " + (hideWhileAiming ? "ON" : "off"));
            menu.Add(8, "Reset this weapon");
            menu.Add(10, "Silenced sounds: " + (playSounds ? "ON" : "off") + "   (5 toggles)");
            menu.Add(11, "Sound volume: " + volume + "%   (4/6 = -/+ 10)");
            menu.Add(9, "Save and close");
            // Keeps the previous selection, pulled back into range after the rows were rebuilt.
            menu.Sel = Math.Min(sel, menu.Rows.Count - 1);
        }

        /// <summary>
        /// Changes the cached FitData in place, so the new values are what the next attach and the
        /// next save use.
        /// </summary>
        void Adjust(Weapon cur, int id, int dir, bool fine)
        {
            var f = FitFor(cur);
            // A coarse step is 3 mm or 0.5°, and a fine step is 0.5 mm or 0.05°.
            float step = fine ? 0.0005f : 0.003f;
            float rstep = fine ? 0.05f : 0.5f;
            switch (id)
            {
                case 0:
                    // Adding 5 is -1 modulo 6, so going back from axis 0 gives 5 (-Z). The preset
                    // then replaces all six values, which discards any manual tweaks.
                    f.Axis = (f.Axis + (dir > 0 ? 1 : 5)) % 6;
                    {
                        FitData q = Preset(cur, f.Axis);
                        f.X = q.X; f.Y = q.Y; f.Z = q.Z; f.Rx = q.Rx; f.Ry = q.Ry; f.Rz = q.Rz;
                    }
                    break;
                case 1: f.X += dir * step; break;
                case 2: f.Y += dir * step; break;
                case 3: f.Z += dir * step; break;
                case 4: f.Rx += dir * rstep; break;
                case 5: f.Ry += dir * rstep; break;
                case 6: f.Rz += dir * rstep; break;
                case 7: hideWhileAiming = !hideWhileAiming; break;
                // Returns early because sound settings do not affect the prop, so no reattach is
                // needed.
                case 10: playSounds = !playSounds; return;
                case 11:
                    // Coarse steps are 10 and fine steps are 5, clamped to 0..100. For example, 95
                    // + 10 gives 100.
                    volume = Math.Max(0, Math.Min(100, volume + dir * (fine ? 5 : 10)));
                    bank.Clear(); // discard the copies that were made at the old volume
                    if (playSounds) Play("silenced_pistol_1.wav", false);
                    return;
                default: return;
            }
            // Forces a reattach on the next tick, so the new offsets show without waiting out the
            // retry delay.
            propWeapon = -999;
            nextTry = 0;
        }

        // --------------------------------------------------------------- sounds --

        readonly SoundBank bank = new SoundBank();

        readonly Random rng = new Random();
        /// <summary>
        /// Index of the previous take. It starts at -1, so the first shot may use any of the three.
        /// </summary>
        int lastTake = -1;

        /// <summary>
        /// The missing-files message shows at most once, and only for calls with warn set. The fit,
        /// remove and volume-preview sounds pass false.
        /// </summary>
        void Play(string file, bool warn = true)
        {
            if (!bank.Play(file, volume / 100f) && warn && !warnedSound)
            {
                warnedSound = true;
                Game.DisplayText("Silencer sounds not found: copy the folder GTA4Sounds from the zip (Sounds\\GTA4Sounds) into your GTA IV folder. See Sounds/README.md.", 7000);
            }
        }

        /// <summary>A shot was fired: play one of three silenced takes for its class, never the same one twice in a row.</summary>
        void OnShot(Weapon w, int cls, bool silenced)
        {
            try
            {
                // Plays only if sounds are on and the weapon reported with the shot has a silencer
                // fitted in SilencerState.
                if (!playSounds || !SilencerState.CanFit(w) || !SilencerState.IsFitted(w)) return;
                string[] c = { "other", "pistol", "smg", "ar", "sniper", "shotgun" };
                int k;
                // Picks 0..2 but never the previous take, so after take 1 it picks 0 or 2. The
                // file names are 1-based, as in silenced_smg_3.wav.
                do { k = rng.Next(3); } while (k == lastTake);
                lastTake = k;
                Play("silenced_" + c[cls] + "_" + (k + 1) + ".wav");
            }
            catch (Exception e) { LogOnce(e.ToString()); }
        }

        // ---------------------------------------------------------------- menu --

        bool wasDead;

        /// <summary>
        /// While the menu is open it takes every key. Otherwise L and F8 work only when no other
        /// script owns Ui.
        /// </summary>
        void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                if (Menu)
                {
                    Ped pl = Player.Character;
                    Weapon w = Weapon.Unarmed;
                    try { w = pl.Weapons.CurrentType; } catch { }
                    int id = menu.SelectedId;
                    // The number pad keys 4, 6, 1 and 3 change the selected row directly, before
                    // the menu sees the key.
                    if (k == Keys.NumPad4) { Adjust(w, id, -1, false); return; }
                    if (k == Keys.NumPad6) { Adjust(w, id, 1, false); return; }
                    if (k == Keys.NumPad1) { Adjust(w, id, -1, true); return; }
                    if (k == Keys.NumPad3) { Adjust(w, id, 1, true); return; }
                    MenuAct a = menu.Key(k);
                    if (a == MenuAct.Close) { CloseMenu(); return; }
                    if (a == MenuAct.Confirm)
                    {
                        id = menu.SelectedId;
                        // Confirm on these rows acts as one forward step: next preset, or toggle
                        // hide or sound.
                        if (id == 0 || id == 7 || id == 10) Adjust(w, id, 1, false);
                        else if (id == 8) { fits[FitKey(w)] = Preset(w, 0); propWeapon = -999; nextTry = 0; }
                        else if (id == 9) CloseMenu();
                    }
                    return;
                }

                if (Ui.Owner != null) return;
                if (k == KeyFit) ToggleFit();
                else if (k == KeyMenu) OpenMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Drawing errors are ignored so one bad frame does not stop the script.
        /// </summary>
        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Silencer");
            try
            { if (Menu) menu.Draw(e); }
            catch { }
        }

        // ------------------------------------------------------------------ log --

        string lastErr;
        /// <summary>
        /// Skips only an exact repeat of the last message. An error thrown on every tick is logged
        /// once, but two alternating errors are both logged each time.
        /// </summary>
        void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Silencer.log", s);
        }

        /// <summary>
        /// Defaults used when the save file has no sounds= or volume= line.
        /// </summary>
        bool playSounds = true;
        int volume = 80;

        /// <summary>
        /// Set by OnTick from the aiming state. FitKey, FitFor and the menu title depend on it.
        /// </summary>
        bool relaxedNow;
        bool warnedModel, warnedSound;
        /// <summary>
        /// Loads the silencer stock before this class's own settings, subscribes to shots and
        /// input, and ticks every 150 ms.
        /// </summary>
        public SilencerMgr()
        {
            Boot.Enter("SilencerMgr");
            SilencerState.EnsureLoaded();
            LoadSettings();
            Bus.ShotFired += OnShot;
            Interval = 150;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("SilencerMgr");
        }
    }

    /// <summary>
    /// Keeps three preloaded players per sound file, scaled to the current volume, and plays them in turn
    /// so that quick shots can overlap. A change of volume drops them all so they are rebuilt.
    /// </summary>
    internal sealed class SoundBank
    {
        static string Dir { get { return Path.Combine(Game.InstallFolder, "GTA4Sounds"); } }

        /// <summary>
        /// Three players per file, created from the same scaled bytes and used in turn.
        /// </summary>
        readonly Dictionary<string, System.Media.SoundPlayer[]> cache = new Dictionary<string, System.Media.SoundPlayer[]>();
        readonly Dictionary<string, int> next = new Dictionary<string, int>();
        /// <summary>
        /// -1 can never match a real volume, so the first Play after a Clear always rebuilds the
        /// cache.
        /// </summary>
        float cachedVolume = -1f;

        public void Clear()
        {
            foreach (var pair in cache)
                foreach (var p in pair.Value) { try { p.Dispose(); } catch { } }
            // Resetting the cached volume forces a rebuild on the next Play.
            cache.Clear(); next.Clear(); cachedVolume = -1f;
        }

        public bool Play(string file, float volume)
        {
            try
            {
                // Any change of volume, such as 0.8 to 0.9, throws away every cached player before
                // this file is loaded.
                if (Math.Abs(volume - cachedVolume) > 0.001f) { Clear(); cachedVolume = volume; }
                System.Media.SoundPlayer[] arr;
                if (!cache.TryGetValue(file, out arr))
                {
                    string full = Path.Combine(Dir, file);
                    // A missing file is not cached, so it is looked for again on every call.
                    if (!File.Exists(full)) return false;
                    // The file is scaled once, and each player gets its own MemoryStream over that
                    // array.
                    byte[] wav = WavTools.Scale(File.ReadAllBytes(full), volume);
                    arr = new System.Media.SoundPlayer[3];
                    for (int i = 0; i < arr.Length; i++)
                    {
                        arr[i] = new System.Media.SoundPlayer(new MemoryStream(wav));
                        arr[i].Load();
                    }
                    cache[file] = arr; next[file] = 0;
                }
                int k = next[file];
                // Round robin through the players: 0, 1, 2, 0 and so on.
                next[file] = (k + 1) % arr.Length;
                // The ring moves on even when muted.
                if (volume > 0.001f) arr[k].Play();
                // Returns true even when muted. Any exception returns false.
                return true;
            }
            catch { return false; }
        }
    }
}
