#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using System.Windows.Forms;

namespace GTA4Overhaul
{
    /// <summary>
    /// Living gangs. Boroughs are owned by criminal organisations; your crew holds turf, fights for it and is
    /// upgraded man by man from the turfs menu.
    /// </summary>
    public partial class CrewTurf : Script
    {
        private static readonly Keys KeyMenu = Keys.F9;
        private static readonly string[] RoleName = { "Gunman", "Bruiser", "Medic", "Driver" };
        private static readonly string[] CName = { "Shakedown", "Robbery", "Hit on a rival" };
        private static readonly float[] CRisk = { 0.15f, 0.30f, 0.42f };
        private static readonly int[] CMin = { 400, 1200, 2500 };
        private static readonly int[] CMax = { 900, 2500, 4500 };
        private static readonly int[] CDur = { 90000, 150000, 210000 };

        private static readonly string[] Names =
        {
            "Vinnie", "Sal", "Dmitri", "Marko", "Tony", "Luca", "Ivan", "Rico",
            "Frankie", "Jimmy", "Big Al", "Danny", "Sasha", "Tommy", "Mikey", "Boris",
            "Enzo", "Rocco", "Carlo", "Petey"
        };

        private static readonly string[] DefaultBackupModels =
            { "sentinel", "feroci", "premier", "oracle", "admiral", "schafter" };

        private static readonly string[] GangCarModels =
            { "premier", "oracle", "feroci", "schafter", "sentinel", "admiral" };

        /// <summary>Outfit menu: the GET/SET_CHAR_*_VARIATION component slots a boss can restyle, with names.</summary>
        private static readonly int[] OutfitComps = { 0, 7, 10, 1, 2, 6, 4, 5 };
        private static readonly string[] OutfitCompNames =
            { "Head", "Hair", "Face", "Upper body", "Lower body", "Jacket", "Hands", "Feet" };
        /// <summary>Prop slots a boss can put on: 0 = hats / helmets, 1 = glasses.</summary>
        private static readonly string[] OutfitPropNames = { "Hat / helmet", "Glasses" };

        /// <summary>One live backup car with the men riding in it.</summary>
        private sealed class BackupCar
        {
            public Vehicle Car;
            public bool Unloaded;
            public bool Relocated;
            public bool CarOnly;
            public object Tag;
            public readonly List<Ped> Crew = new List<Ped>();          // only YOUR men ride in one of these
            public readonly List<Member> Members = new List<Member>(); // index-aligned with Crew
            public int UnloadAt;
            public int NextOrder;
            public int Expire;
            public int Start;             // when it arrived
            public Blip B;
        }

        /// <summary>A man you sacked: when his time runs out he is made a Traitor.</summary>
        private sealed class FiredMan
        {
            public Ped P;
            public Member M;
            public Blip B;
            public int Until;       // timesec by which he must be beaten, else he goes to the rivals
            public int NextOrder;    // timesec of his next order
        }

        private sealed class Traitor
        {
            public Blip AreaB;
            public Vector3 Spot;
            public bool SpotSet;
            public bool Ordered;
            public string Zone;         // normalised borough name of the turf he wants
            public long TakeoverMin;    // game minutes before the rivals take it
            public int Skimmed;          // dollars already skimmed off
            public int NextSkim;          // timesec of the next drop
            public bool Informed;
            public bool Announced;
            public Ped P;
            public Blip B;
            public Vector3 Stash;       // where his cut is hidden
            public long Span;
            public bool Offered;
        }

        /// <summary>A gang with no turf here yet but which wants a piece of it.</summary>
        private sealed class OutsiderZone
        {
            public string Name;           // normalised turf name
            public int Gang;
            public int Need = 5;   // kills to cut in
        }

        /// <summary>A meeting with a gang boss and his guards at a turf.</summary>
        private sealed class Meet
        {
            public Turf T;
            public Ped Boss;
            public Blip B;
            public Vector3 Pos;
            public int Until;
            public int Price;
            public bool Spawned;
            public readonly List<Ped> Guards = new List<Ped>();
        }

        /// <summary>Your crew attacking a rival turf.</summary>
        private sealed class CrewAttackJob
        {
            public string Zone;
            public int Gang;            // rival gang to beat
            public int Ends;              // timesec the job times out
            public int Cls;
            public int Cost;              // money spent arming them
            public int Started;
            public readonly List<Member> Men = new List<Member>();
            public readonly List<BackupCar> Cars = new List<BackupCar>();
            public Vector3 Pos;
            public bool Success;
            public bool Live;
            public bool Joined;
            public bool NoBump;
            public float Odds;
            public string Tag;
            public int Arrived;
        }

        private sealed class AllyCar
        {
            public Vehicle V;
            public readonly List<Ped> Men = new List<Ped>();
            public int Start;
            public int Until;       // timesec the car leaves
            public int NextOrder;     // timesec of the next order
            public int Gang;             // gang it arrived for
            public bool Arrived;
            public bool Relocated;
            public Blip B;
        }

        private sealed class Collector
        {
            public Turf T;
            public Ped P;
            public Blip B;
        }

        /// <summary>A buyer arriving with his guards to buy drugs in one of the areas.</summary>
        private sealed class BuyMeeting
        {
            public string Zone;
            public int Gang;
            public int Price;
            public int Until;
            public Ped Boss;
            public Blip B;
            public Vector3 Pos;
            public bool Spawned;
            public readonly List<Ped> Guards = new List<Ped>();
        }

        private sealed class RevengeCar
        {
            public Vehicle V;
            public bool Fired;
            public readonly List<Ped> Men = new List<Ped>();
        }

        private sealed class Chase
        {
            public Vehicle V;
            public readonly List<Member> Crew = new List<Member>();
            public bool Spawned;
            public bool Stolen;
            public bool Leaving;
            public int Start;
            public int NextOrder;
            public int LeftAt;
        }

        /// <summary>An inter-gang battle over a borough.</summary>
        private sealed class RivalWar
        {
            public int Att;
            public int Def;
            public int AttScore;
            public int DefScore;
            /// <summary>Which side's fights YOU joined: +1 attacking, -1 defending, 0 nobody.</summary>
            public int Side;
            public int MyKills;     // gang men YOU cut down
            public int SpawnedA;        // spawned-and-alive attackers
            public int SpawnedD;        // spawned-and-alive defenders
            public readonly List<Npc> A = new List<Npc>();
            public readonly List<Npc> D = new List<Npc>();
            public int NextSim;
            public int NextOrder;
            public int NextNote;
            public int End;
            public string Zone;
            public Vector3 Pos;
            public Blip B;
            public bool Live;
        }

        private void ReleaseRivalWar(RivalWar w)
        {
            foreach (Npc n in w.A)
            {
                Bus.RemoveSpecial(n.P);
                if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { }
            }
            foreach (Npc n in w.D)
            {
                Bus.RemoveSpecial(n.P);
                if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { }
            }
            w.A.Clear();
            w.D.Clear();
        }

        /// <summary>A gang floods the city with a drug (cheaper) or loses a shipment (dearer) for a few game hours.</summary>
        private bool MarketEvent(long gm)
        {
            int g = this.PickGang(-1, false);
            // No gang to pick means no event; returning false lets the caller try something else.
            if (g < 0)
            {
                return false;
            }
            // Six drug slots; the chosen drug's multiplier and expiry are indexed by the same
            // slot, so both arrays must hold at least six entries.
            int dg = this.rng.Next(6);
            bool surge = this.rng.NextDouble() < 0.5;
            // A surge makes the drug cheaper (x0.75, 25% down) for 360 game minutes; a lost
            // shipment makes it dearer (x1.3, 30% up) for 480 game minutes. The phone text quotes
            // these figures, so change them together.
            this.marketMul[dg] = (surge ? 0.75f : 1.3f);
            this.marketUntil[dg] = gm + (surge ? 360 : 480);
            // Flooding the market raises the gang's power by half a point, and losing a shipment
            // costs it half a point.
            Gangs.PowerAdd(g, surge ? 0.5f : -0.5f);
            Phone.Send("GANG", surge ? ("THE " + this.GangName(g).ToUpper() + " ARE FLOODING THE CITY WITH " + Cfg.DrugName[dg].ToUpper() + ": ALL PRICES FOR IT ARE DOWN 25% FOR 6 GAME HOURS. BUY CHEAP - BUT WHAT YOU SELL BRINGS LESS, TOO.") : ("THE " + this.GangName(g).ToUpper() + " LOST A SHIPMENT OF " + Cfg.DrugName[dg].ToUpper() + " TO THE POLICE: ALL PRICES FOR IT ARE UP 30% FOR 8 GAME HOURS. SELL HIGH - BUYING COSTS MORE."));
            return true;
        }

        private bool Crackdown()
        {
            int g = this.PickGang(-1, false);
            if (g < 0)
            {
                return false;
            }
            Gangs.PowerAdd(g, -1f);
            int zones = 0;
            foreach (string z in Gangs.ZonesOf(g))
            {
                // Boroughs that are player turfs keep their trust; only the gang's other
                // neighbourhoods are counted and lose faith.
                if (this.FindTurf(z) != null)
                {
                    continue;
                }
                // Trust is stored under the normalised borough name and floored at zero, so 5
                // trust minus 10 becomes 0, not -5.
                this.trust[Boroughs.Norm(z)] = System.Math.Max(0f, this.TrustOf(z) + -10f);
                zones++;
            }
            // Every player turf gets 180 game minutes of raid protection, which the message calls
            // 3 game hours.
            foreach (Turf t in this.turfs)
            {
                Raids.Protect(Boroughs.Norm(t.Name), 180);
            }
            // The power shown is read after the -1 change, so the player sees the new value,
            // truncated to an int.
            Phone.Send("GANG", "POLICE CRACKDOWN ON THE " + this.GangName(g).ToUpper() + ": THEIR PEOPLE LOSE FAITH (TRUST " + (-10) + "% IN " + zones + " NEIGHBOURHOODS, POWER " + ((int)Gangs.PowerOf(g)).ToString() + "). THE POLICE ARE BUSY WITH THEM: NO RAIDS ON YOUR TURFS FOR 3 GAME HOURS.");
            return true;
        }

        private bool BossHit()
        {
            // Unlike the crackdown and market events, this passes true to PickGang.
            int g = this.PickGang(-1, true);
            if (g < 0)
            {
                return false;
            }
            Gangs.PowerAdd(g, -2f);
            int zones = 0;
            foreach (string z in Gangs.ZonesOf(g))
            {
                if (this.FindTurf(z) != null)
                {
                    continue;
                }
                // Same floor-at-zero rule as the crackdown, with a harder hit of 15 points of
                // trust.
                this.trust[Boroughs.Norm(z)] = System.Math.Max(0f, this.TrustOf(z) + -15f);
                zones++;
            }
            Phone.Send("GANG", "SOMEBODY SHOT THE BOSS OF THE " + this.GangName(g).ToUpper() + ": A POWER STRUGGLE. THEIR PEOPLE TRUST THEM " + 15 + "% LESS IN " + zones + " NEIGHBOURHOODS (POWER " + ((int)Gangs.PowerOf(g)).ToString() + "). THEIR TURFS ARE CHEAPER TO BUY OUT AND EASIER TO TAKE - FOR NOW.");
            return true;
        }

        /// <summary>Menu tag for a man's trained abilities, in plain text.</summary>
        private static string AbilityTag(Member m)
        {
            string s = "";
            // Bits 0 and 1 of Abil are the two ability slots of the man's role; higher bits are
            // ignored here.
            for (int i = 0; i < 2; i++)
            {
                if ((m.Abil & (1 << i)) != 0) s += (s.Length > 0 ? ", " : "") + CrewRules.AbilityName(m.Role, i);
            }
            return s.Length > 0 ? s : "no abilities";
        }

        private string StatusOf(Member m)
        {
            Bus.CrewInfo ci = null;
            foreach (Bus.CrewInfo x in CrewInfoList())
            {
                // The last entry whose index matches wins, and "?" is shown when none match.
                // IndexOf is recomputed on every pass, which is O(n) for each entry.
                if (x.Index == crew.IndexOf(m)) ci = x;
            }
            return ci != null ? ci.Status : "?";
        }

        /// <summary>Rows on the TURFS list for YOUR crew: pick the man, get the weapon / ability / look screen.</summary>
        private void SkillRows()
        {
            if (crew.Count == 0) return;
            menu.Add(-1, "YOUR PEOPLE (select one to upgrade him)");
            for (int i = 0; i < crew.Count; i++)
            {
                Member m = crew[i];
                // Temporary men are skipped but keep their index, so row ids stay at 400 + their
                // crew index and SkillAct can map an id straight back to a man.
                if (m.Temp) continue;
                // Row ids 400..(400 + crew count - 1) select a man; SkillAct relies on this range.
                menu.Add(400 + i, m.Name + "  " + RoleName[m.Role] + " L" + m.Level + "  [" + CrewRules.WeaponNames[m.Weapon] + "]  " + StatusOf(m));
            }
        }

        private bool SkillPageBuild()
        {
            // Returning false tells the caller to build the normal list instead of this page; a
            // stale outfit flag is cleared so it is not reopened for the next man.
            if (skillPick < 0) { outfitPage = false; return false; }
            // The picked index can fall out of range when the crew shrinks, for example after
            // firing a man, so the pick is reset rather than throwing.
            if (skillPick >= crew.Count) { skillPick = -1; outfitPage = false; return false; }
            Member m = crew[skillPick];
            menu.Clear();
            if (outfitPage) { BuildOutfitPage(m); return true; }
            // Level 5 is the cap; below it, the display shows progress towards the next level's
            // XP.
            string next = m.Level >= 5 ? "max level" : m.Xp + "/" + CrewRules.XpNeeded(m.Level) + " xp";
            menu.Title = m.Name.ToUpper() + "  " + RoleName[m.Role] + " L" + m.Level + " (" + next + ")   cash $" + Player.Money;
            menu.Add(-1, "Status: " + StatusOf(m) + "   Weapon: " + CrewRules.WeaponNames[m.Weapon] + "   Abilities: " + AbilityTag(m));
            menu.Add(-1, "Odds bonus on his orders: +" + (int)System.Math.Round(CrewRules.OddsBonus(m.Level) * 100) + "%   Real death in a fight: " + (int)System.Math.Round(CrewRules.DeathChance(m.Level) * 100) + "%");

            // Weapon upgrade.
            if (m.Weapon >= 7)
            {
                // Index 7 is the last weapon on the ladder; WeaponNames[m.Weapon + 1] would be out
                // of range here, so this branch must come first.
                menu.Add(-1, "Weapon: " + CrewRules.WeaponNames[7] + " (top of the ladder)");
            }
            else if (CrewRules.CanUpgradeWeapon(m.Weapon, m.Level))
            {
                menu.Add(500, "Weapon: " + CrewRules.WeaponNames[m.Weapon] + " -> " + CrewRules.WeaponNames[m.Weapon + 1] + "  ($" + CrewRules.WeaponCost(m.Weapon + 1) + ")");
            }
            else
            {
                menu.Add(-1, "Weapon: " + CrewRules.WeaponNames[m.Weapon + 1] + " needs crew level " + CrewRules.WeaponMinLevel(m.Weapon + 1));
            }

            // Abilities: only the ones this role can do, learn the ones the level allows.
            for (int i = 0; i < 2; i++)
            {
                // Roles without a given ability slot show no row for it at all.
                if (!CrewRules.HasAbility(m.Role, i)) continue;
                string name = CrewRules.AbilityName(m.Role, i);
                string text = CrewRules.AbilityText(m.Role, i);
                if ((m.Abil & (1 << i)) != 0) menu.Add(-1, "Has: " + name + " - " + text);
                else if (m.Level < CrewRules.AbilityMinLevel(m.Role, i)) menu.Add(-1, name + ": needs crew level " + CrewRules.AbilityMinLevel(m.Role, i) + " (" + text + ")");
                else menu.Add(501 + i, "Learn " + name + "  ($" + CrewRules.AbilityCost(m.Role, i) + ") - " + text);
            }

            // His look: which model he uses, his clothes and his vehicle.
            menu.Add(-1, "LOOK:  model " + ModelLabel(m) + "   outfit " + (string.IsNullOrEmpty(m.Outfit) ? "his own" : "custom") + "   vehicle " + LookRules.Label(m.Car, "default (the mod picks)"));
            // Activating this row steps forward; the 4 / 6 keys go through SkillAdjust in either
            // direction.
            menu.Add(520, "Look: his GANG / MODEL  (4 = previous, 6 = next, of " + LookModelList().Count + ")");
            menu.Add(522, "Look: change his OUTFIT (style, colour, hat, glasses)...");
            menu.Add(523, "Vehicle he uses: " + LookRules.Label(m.Car, "default") + (LookRules.IsBike(m.Car) ? " (MOTORCYCLE: he rides his own bike)" : "") + "  (4 = previous, 6 = next)");
            // Both body actions need a live ped; without one, summoning is offered only when he is
            // ready and fewer than three men are out.
            if (m.Ped != null && Compat.Ok(m.Ped)) menu.Add(525, "Reload his body (use it when he is invisible: only his gun and blip show)");
            if (m.Ped != null && Compat.Ok(m.Ped)) menu.Add(508, "Send him back to the safehouse (summon him again later)");
            else if (Ready(m) && Present() < 3) menu.Add(507, "Summon him (he drives up from out of sight, within 30 seconds)");

            // A BustedUntil in the future means he is in custody; it is compared with TickCount,
            // so it is in milliseconds.
            if (System.Environment.TickCount < m.BustedUntil) menu.Add(503, "Call a LAWYER: free him  ($" + CrewRules.LawyerCost(m.Level) + ")");
            menu.Add(504, "Let him go (reputation up, but he WILL turn traitor)");
            menu.Add(505, "FIRE him (if he is with you he turns hostile: kill him, or he gets away and turns traitor)");
            menu.Add(506, "Back to the list");
            menu.Add(0, "Close");
            // Rebuilding can shorten the list, so the selection is clamped, then moved off a
            // header row (id -1) with the down key.
            if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
            if (menu.Ids[menu.Sel] == -1) menu.Key(Keys.NumPad2);
            return true;
        }

        private bool SkillAct(int id)
        {
            if (id >= 400 && id < 400 + crew.Count)
            {
                skillPick = id - 400;
                menu.Sel = 0;
                return true;
            }
            // Action ids are 500..508, 520..530 and 540..581; anything else goes back to the
            // caller. The 400-range picks are handled above.
            if (!((id >= 500 && id <= 508) || (id >= 520 && id <= 530) || id >= 540) || id > 581) return false;
            // A stale pick is cleared and the press is still treated as handled.
            if (skillPick < 0 || skillPick >= crew.Count) { skillPick = -1; return true; }
            Member m = crew[skillPick];
            if (id == 500)
            {
                // This is checked again at purchase time, because the row may have been built
                // before a level or cash change.
                if (!CrewRules.CanUpgradeWeapon(m.Weapon, m.Level)) { Ui.Msg("He is not experienced enough for that weapon yet."); return true; }
                int cost = CrewRules.WeaponCost(m.Weapon + 1);
                if (Player.Money < cost) { Ui.Msg("The " + CrewRules.WeaponNames[m.Weapon + 1] + " costs $" + cost + "."); return true; }
                Bus.SpendBlack(Player, cost);       // off the books, like every other payout
                m.Weapon++;
                m.Armed = false;                                 // re-arm next time he goes out
                Ui.Msg(m.Name + " now carries the " + CrewRules.WeaponNames[m.Weapon] + ".");
                Save();
            }
            else if (id == 501 || id == 502)
            {
                int ab = id - 501;
                // A second press on an ability he already has, or one his role lacks, is silently
                // consumed.
                if (!CrewRules.HasAbility(m.Role, ab) || (m.Abil & (1 << ab)) != 0) return true;
                if (m.Level < CrewRules.AbilityMinLevel(m.Role, ab)) { Ui.Msg("He needs crew level " + CrewRules.AbilityMinLevel(m.Role, ab) + " first."); return true; }
                int cost = CrewRules.AbilityCost(m.Role, ab);
                if (Player.Money < cost) { Ui.Msg(CrewRules.AbilityName(m.Role, ab) + " costs $" + cost + "."); return true; }
                Bus.SpendBlack(Player, cost);
                // Setting the bit is idempotent, so repeated presses cannot double-charge past the
                // check above.
                m.Abil |= 1 << ab;
                m.SkillInit = false;                             // re-apply the learned ability on his next skill pass
                Ui.Msg(m.Name + " learned " + CrewRules.AbilityName(m.Role, ab) + ".");
                Save();
            }
            else if (id == 503) CallLawyer(skillPick);
            else if (id == 504) { FireMember(m, false); skillPick = -1; }
            else if (id == 505) { FireMember(m, true); skillPick = -1; }
            else if (id == 506) { skillPick = -1; }
            else if (id == 507) { SummonOne(m); }
            else if (id == 508) { SendHomeOne(m); }
            else if (id == 520) ChangeModel(m, 1);
            else if (id == 522) { outfitPage = true; menu.Sel = 0; }
            else if (id == 523) ChangeCar(m, 1);
            else if (id == 525)
            {
                if (RespawnLook(m)) Ui.Msg(m.Name + " was made again next to you: same man, same clothes.");
            }
            else if (id == 529) { outfitPage = false; menu.Sel = 0; }
            else if (id == 530)
            {
                // Checked before RestoreNatural, because the message depends on whether he was in
                // the world at that moment.
                bool doll = m.Ped != null && Compat.Ok(m.Ped);
                RestoreNatural(m);
                Save();                                            // the natural look is permanent
                Ui.Msg(m.Name + (doll ? " is back in his own clothes." : ": his own clothes again the next time you summon him."));
            }
            else if (id >= 540 && id <= 581) ChangeOutfit(m, id, 1);
            return true;
        }

        private bool SkillAdjust(int id, int dir)
        {
            // A direction of zero or no picked man means the caller falls back to its own key
            // handling.
            if (skillPick < 0 || skillPick >= crew.Count || dir == 0) return false;
            Member m = crew[skillPick];
            // The same ids are never reused on the outfit page, but the flag keeps a stale row id
            // from changing the model or car while restyling.
            if (id == 520 && !outfitPage) { ChangeModel(m, dir); return true; }
            if (id == 523 && !outfitPage) { ChangeCar(m, dir); return true; }
            if (outfitPage && id >= 540 && id <= 581) { ChangeOutfit(m, id, dir); return true; }
            return false;
        }

        /// <summary>Step a man's vehicle through the car choices.</summary>
        private void ChangeCar(Member m, int dir)
        {
            string[] list = LookRules.CarChoices;
            m.Car = LookRules.Step(list, m.Car, dir);
            Ui.Msg(m.Name + " now uses: " + LookRules.Label(m.Car, "the usual cars") +
                (m.Car.Length > 0 ? " (when you summon him or he needs a ride)." : "."));
            Save();                                 // a car choice is permanent - write it down now, not at the next autosave
        }

        /// <summary>Native: GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS - how many choices a body has for an apparel slot.</summary>
        private static int CompCount(Ped p, int c)
        {
            // A failed native counts as zero styles, which hides that slot's rows.
            try { return Function.Call<int>("GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS", Compat.A(p), c); } catch { return 0; }
        }

        /// <summary>Native: GET_NUMBER_OF_CHAR_TEXTURE_VARIATIONS - how many colours an apparel style comes in.</summary>
        private static int TexCount(Ped p, int c, int d)
        {
            // At least one colour is always reported, so callers can use the count as a modulus
            // without dividing by zero.
            try { return System.Math.Max(1, Function.Call<int>("GET_NUMBER_OF_CHAR_TEXTURE_VARIATIONS", Compat.A(p), c, d)); } catch { return 1; }
        }

        /// <summary>
        /// Step a man's GANG / model: the first entry is his own crew's look, then every model of LookModelList.
        /// Switching one resets his saved outfit, because a style is only valid on its own body.
        /// </summary>
        private void ChangeModel(Member m, int dir)
        {
            List<string> look = LookModelList();
            string[] list = new string[look.Count + 1];
            // An empty model string means "his own crew's look"; Step wraps through this entry
            // like any model.
            list[0] = "";                                    // his own crew, nothing else
            look.CopyTo(list, 1);
            string beforeModel = m.Model;
            string beforeOutfit = m.Outfit;
            m.Model = LookRules.Step(list, m.Model, dir);
            // The outfit is cleared before the respawn, so a rebuilt body does not get component
            // indices that belong to another model.
            m.Outfit = "";                                   // clothes belong to a body, not to a man
            bool covered = m.Ped != null && Compat.Ok(m.Ped);
            // Only a man who is out in the world is rebuilt now; others pick up the change at
            // their next summon.
            if (covered && !RespawnLook(m))
            {
                // Do not leave him painted with a name he is not wearing: put the old choice back.
                m.Model = beforeModel;
                m.Outfit = beforeOutfit;
                return;
            }
            Ui.Msg(m.Name + ": " + ModelLabel(m) + (covered ? "" : " (he looks like this the next time you summon him)"));
            Save();                                  // permanent: write it down now, not at the next autosave
        }

        /// <summary>Rows for restyling the man in front of you: a style row per apparel slot he has, and a colour row when there is more than one.</summary>
        private void BuildOutfitPage(Member m)
        {
            menu.Title = "OUTFIT of " + m.Name.ToUpper() + "   (a model change resets it)";
            Ped p = m.Ped;
            if (p == null || !Compat.Ok(p)) { menu.Add(-1, "He has to be next to you to change his clothes: summon him first."); }
            else
            {
                for (int i = 0; i < OutfitComps.Length; i++)
                {
                    int c = OutfitComps[i];
                    int n = CompCount(p, c);
                    // Slots the body does not have get no rows, so row ids can have gaps while
                    // still being 540 + 2 x slot index.
                    if (n <= 0) continue;
                    int drawable = 0, texture = 0;
                    try
                    {
                        drawable = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(p), c);
                        texture = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(p), c);
                    }
                    catch { }
                    // The colour count is per style, so it must be read for the current drawable.
                    int tex = TexCount(p, c, drawable);
                    // Even ids (540 + 2i) step the style and odd ids (541 + 2i) step the colour of
                    // slot i; ChangeOutfit decodes this pairing.
                    menu.Add(540 + i * 2, OutfitCompNames[i] + ": style " + (drawable + 1) + "/" + n + "   (4 / 6: previous / next style)");
                    if (tex > 1) menu.Add(541 + i * 2, OutfitCompNames[i] + ": colour " + (texture + 1) + "/" + tex + "   (4 / 6: previous / next colour)");
                }
                for (int i = 0; i < OutfitPropNames.Length; i++)
                {
                    int idx = Compat.PropIndex(p, i);
                    // A prop index below zero means nothing is worn in that slot.
                    menu.Add(580 + i, OutfitPropNames[i] + ": " + (idx < 0 ? "none" : "#" + idx) + "   (4 / 6: previous / next, then none)");
                }
            }
            menu.Add(530, "Back to his own clothes");
            menu.Add(529, "Back to him");
            menu.Add(0, "Close");
            if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
            if (menu.Ids[menu.Sel] == -1) menu.Key(Keys.NumPad2);
        }

        /// <summary>Move one apparel slot of the man in front of you one step, and remember it for him.</summary>
        private void ChangeOutfit(Member m, int id, int dir)
        {
            Ped p = m.Ped;
            if (p == null || !Compat.Ok(p))
            {
                Ui.Msg("He has to be next to you: summon him first.");
                return;
            }
            try
            {
                if (id >= 580)
                {
                    int slot = id - 580;
                    // Prop slots are stored as 100 + slot, so they cannot clash with apparel
                    // component numbers 0..10.
                    RememberNatural(m, p, 100 + slot);                    // remember what he came in
                    int cur = Compat.PropIndex(p, slot);
                    // The prop cycles through 30 indices and then "none" (negative), which clears
                    // the prop.
                    int next = LookRules.StepProp(cur, 30, dir);
                    if (next < 0) Function.Call("CLEAR_CHAR_PROP", Compat.A(p), slot);
                    else Function.Call("SET_CHAR_PROP_INDEX", Compat.A(p), slot, next);
                    // A cleared prop is saved as -1 too, so the next summon leaves the slot empty.
                    m.Outfit = LookRules.OutfitSet(m.Outfit, 100 + slot, next, 0);
                }
                else
                {
                    int row = (id - 540) / 2;                               // which apparel slot
                    // For example, id 545 gives row 2 (Face, component 10) with colour true.
                    bool colour = ((id - 540) % 2) == 1;                    // odd ids step the colour of that slot
                    int comp = OutfitComps[row];
                    int n = CompCount(p, comp);
                    if (n <= 0) return;

                    // The natural look is recorded before any change, so "Back to his own clothes"
                    // can restore it.
                    RememberNatural(m, p, comp);
                    int drawable = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(p), comp);
                    int texture = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(p), comp);
                    int newDraw = drawable, newTex = texture;
                    if (colour)
                    {
                        newTex = LookRules.StepIndex(texture, TexCount(p, comp, drawable), dir);
                    }
                    else
                    {
                        newDraw = LookRules.StepIndex(drawable, n, dir);
                        // Texture 0 is used because the old texture index may not exist on the new
                        // drawable.
                        newTex = 0;      // a new style opens on its first colour
                    }
                    Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(p), comp, newDraw, newTex);
                    m.Outfit = LookRules.OutfitSet(m.Outfit, comp, newDraw, newTex);  // the next summon or respawn wears this
                }
                Save();                             // a restyled man is permanent
            }
            catch (System.Exception ex)
            {
                // Native failures are logged once and leave the saved outfit untouched, since the
                // Save above is skipped.
                LogOnce("outfit: " + ex.Message);
            }
        }

        private void Say(Member m, string text)
        {
            // Two-and-a-half seconds, so lines can be longer and the player can still read them.
            Game.DisplayText(m.Name + ": " + text, 2500);
        }
    }
}
