/*
 * Adds the extra gang services through the delegate hooks ExtraInit wires into the main part: more
 * rows for the gang menu and the crew screen, their actions, extra order kinds run from Execute,
 * and a gang taxi with its own menu, keys and per-tick update. The taxi runs as a stage machine
 * from OnTick through ExtraTick: stage 0 drives to the player, 1 waits for boarding and a
 * destination, 2 rides, 3 has arrived, 4 drives off and is released, and 5 means the player took
 * the wheel. Sniper and butcher orders here go through Pay, Queue, Refund and StartStrike from the
 * main part, so they share its payment, refund and strike rules.
 */
using System;
using System.Collections.Generic;
using GTA;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    public partial class GangServices
    {
        // Hooks for the extra rows, actions, ticks, keys, drawing and orders: the taxi, defence,
        // rival wars, friendly gangs, heists, distribution and the sniper and butchers on targets.
        private Action extraBuild;
        /// <summary>
        /// Each hook is null-checked by the main part, so any one of them can be left unset.
        /// </summary>
        private Action extraSniper;
        private Action extraButcher;
        /// <summary>
        /// Merges extra rows into the crew screen list; the ids go back through Act.
        /// </summary>
        private Action<Action<int, string>> extraCrewJobs;   // crew-menu merge (rows with own ids)
        private Func<int, bool> extraAct;
        /// <summary>
        /// Gets the current tick, or -1 when the player went down.
        /// </summary>
        private Action<int> extraTick;
        private Func<Keys, bool> extraKey;
        private Action<GraphicsEventArgs> extraDraw;
        private Action<Order> extraExecute;

        /// <summary>
        /// The one live taxi, or null; a second call is refused while it exists.
        /// </summary>
        private Taxi taxi;
        /// <summary>
        /// Cooldown end, 60 s after a call that was charged.
        /// </summary>
        private int nextTaxi;
        private readonly MenuState taxiMenu = new MenuState();
        /// <summary>
        /// Rebuilt only when the picker opens; TaxiPick maps id 100+i back into it, so it matches
        /// the rows on screen.
        /// </summary>
        private List<KeyValuePair<string, Vector3>> taxiSpots = new List<KeyValuePair<string, Vector3>>();
        /// <summary>
        /// Fallback models when the configured list is empty after the cab filter.
        /// </summary>
        private static readonly string[] TaxiDefaults =
        {
            "schafter", "oracle", "admiral", "premier", "washington", "stretch"
        };

        /// <summary>
        /// Called from the constructor before the tick, key and draw handlers are attached, so
        /// every hook is set before it can be used.
        /// </summary>
        private void ExtraInit()
        {
            extraBuild = ExtraRows;
            extraSniper = ExtraSniperRows;
            extraButcher = ExtraButcherRows;
            extraCrewJobs = ExtraCrewJobs;
            extraAct = ExtraActRow;
            extraTick = ExtraTick;
            extraKey = ExtraKey;
            // The taxi menu is drawn only while it owns the UI.
            extraDraw = e => { if (Ui.Owner == "taxi") taxiMenu.Draw(e); };
            extraExecute = ExtraExecute;
        }

        // The rows of the crew screen: drop jobs and drug vans, run through Act.
        private void AddCrewJobs(Action<int, string> add)
        {
            // Without a turf only a note is shown and no job row can be picked.
            int turfs = Bus.TurfCount != null ? Bus.TurfCount() : 0;
            string drop = Bus.DropInfo != null ? Bus.DropInfo() : null;
            add(-1, "JOBS FOR YOUR CREW (drop offs, drug vans - they keep a cut and can fail):");
            if (turfs == 0) add(-1, "   you need a turf of your own first (J in a neighbourhood)");
            else
            {
                if (drop != null)
                    add(20, "The " + drop + ": gang does it  (35% cut, 85% sure)"
                        + (PendingExact("gang-drop") ? "  [on the way]" : ""));
                string van = (Bus.VanInfo != null) ? Bus.VanInfo() : null;
                string vanParked = (Bus.VanParkedInfo != null) ? Bus.VanParkedInfo() : null;
                if (van != null) add(24, "Steal the " + van + ": gang does it  (45% cut, 75% sure)"
                    + (PendingExact("gang-van") ? "  [on the way]" : ""));
                // Row 25 hands a parked van to the gang through the VanPickup hook.
                if (vanParked != null) add(25, "Leave " + vanParked + ": gang collects it  (they keep 45%, 45 s)");
                if (drop == null && van == null && vanParked == null) add(-1, "   no drop job or drug van for your crew right now");
            }
        }

        /// <summary>
        /// Published on Bus for the crew screen; built fresh on each call from the current job
        /// state.
        /// </summary>
        private List<KeyValuePair<int, string>> CrewJobRows()
        {
            var rows = new List<KeyValuePair<int, string>>();
            Action<int, string> add = (id, text) => rows.Add(new KeyValuePair<int, string>(id, text));
            AddCrewJobs(add);
            if (extraCrewJobs != null) extraCrewJobs(add);
            return rows;
        }

        /// <summary>
        /// Runs a crew-screen pick through the same Act as the gang menu, logging instead of
        /// throwing.
        /// </summary>
        private void CrewJobAct(int id)
        {
            try { Act(id); }
            catch (Exception ex) { LogOnce("crew job " + id + ": " + ex); }
            // Releases the gang-menu ownership afterwards, so a pick made from the crew screen
            // does not leave the gang menu marked as open.
            if (Ui.Owner == "gang") Ui.Owner = null;
        }

        // Extra sniper rows: the traitor, the courier and a witness
        private void ExtraSniperRows()
        {
            int now = Environment.TickCount;
            // Checks the cooldown again since it may be called outside the main check.
            if (now < nextSniper) return;
            string courier = Bus.CourierInfo != null ? Bus.CourierInfo() : null;
            Ped pl = Player.Character;
            Ped tr = Bus.TraitorPed != null ? Bus.TraitorPed() : null;
            string remote = tr == null && Bus.TraitorRemote != null ? Bus.TraitorRemote() : null;
            // The traitor can be targeted when he is in sight with a usable player, or when his
            // remote location is known.
            bool traitorOk = (tr != null && Compat.Ok(pl)) || remote != null;
            int wc;
            Ped witness = NearestWitness(300f, out wc);
            // In sight, the row shows his distance; known only remotely, the shot is rolled at 90%
            // and the row says so.
            if (traitorOk) menu.Add(75, "Sniper on the TRAITOR - " + (tr != null
                ? "in sight, " + (int)Ui.Dist(pl.Position, tr.Position) + " m"
                : remote + ", not in sight")
                + "  (" + Money(3500) + (tr != null ? ", his stash drops where he is hit)"
                    : ", 90% sure, 80% of his stash is brought to you)"));
            if (courier != null) menu.Add(78, "Sniper on the " + courier + "  (" + Money(2500) + ", his bag falls where he is hit)");
            // A witness row appears only for a living witness within 300 m.
            if (witness != null) menu.Add(101, "Sniper on the WITNESS who is calling the police ("
                + (int)Ui.Dist(pl.Position, witness.Position) + " m)  (" + Money(1500) + ", no stars for you)");
        }

        /// <summary>
        /// Butcher rows for hit, informant, courier, traitor and witness, with no cooldown check.
        /// </summary>
        private void ExtraButcherRows()
        {
            string courier = Bus.CourierInfo != null ? Bus.CourierInfo() : null;
            Ped pl = Player.Character;
            Ped tr = Bus.TraitorPed != null ? Bus.TraitorPed() : null;
            string remote = tr == null && Bus.TraitorRemote != null ? Bus.TraitorRemote() : null;
            bool traitorOk = (tr != null && Compat.Ok(pl)) || remote != null;
            int wc;
            Ped witness = NearestWitness(300f, out wc);
            string hit = Bus.HitInfo != null ? Bus.HitInfo() : null;
            int moleKind = Bus.MoleKind != null ? Bus.MoleKind() : 0;
            if (hit != null) menu.Add(79, "Butchers on the hit target  (30% cut, 90% sure)");
            if (moleKind > 0) menu.Add(80, "Butchers on the " + (Bus.MoleText != null ? Bus.MoleText() : "informant")
                + "  (" + Money(2200) + ")");
            if (courier != null) menu.Add(81, "Butchers on the " + courier + "  (45% cut)");
            if (traitorOk) menu.Add(76, "Butchers on the TRAITOR  (free, they keep nothing"
                + (tr != null ? ")" : ", they go to his hiding place)"));
            if (witness != null) menu.Add(102, "Butchers on the WITNESS  (free)");
        }

        // Crew screen additions: turf attack, heists by tier, the bagman and drug distribution
        private void ExtraCrewJobs(Action<int, string> add)
        {
            int idle = Bus.IdleCrew != null ? Bus.IdleCrew() : 0;
            string attack = Bus.CrewAttackInfo != null ? Bus.CrewAttackInfo() : null;
            if (attack != null)
            {
                add(-1, "   TURF ATTACK (your crew fights without you):");
                add(97, attack);
            }
            add(-1, "   SEND THE GANG ON A HEIST (they keep 40%, " + idle + " idle crew):");
            // The gate uses heist rep plus the bonus, while the odds below use the plain heist
            // rep.
            float rep = Rep.Get("heist") + Rep.HeistBonus();
            // One row per tier 1-4 with id 81+tier, so tier 2 is id 83; a tier is selectable only
            // when the rep gate is met and a crew member is idle.
            for (int t = 1; t <= 4; t++)
            {
                if (rep < ExtraRules.HeistGate(t))
                    add(-1, "   T" + t + " " + ExtraRules.HeistName(t) + ": needs heist rep " + ExtraRules.HeistGate(t)
                        + " (you have " + (int)rep + ")");
                else if (idle < 1)
                    add(-1, "   T" + t + " " + ExtraRules.HeistName(t) + ": nobody idle in your crew");
                else
                    add(81 + t, "T" + t + " " + ExtraRules.HeistName(t) + "  $" + ExtraRules.HeistMin(t) + "-"
                        + ExtraRules.HeistMax(t) + ", " + ExtraRules.HeistOdds(t, Rep.Get("heist"), idle, Rep.GangOddsBonus())
                        + "% sure" + (PendingExact("gang-heist") ? "  [a crew is out]" : ""));
            }
            add(-1, "   BAGMAN AND DISTRIBUTION:");
            add(88, "Send the BAGMAN for all your turfs  (an idle member, he keeps 20%)");
            string dist = Bus.DistInfo != null ? Bus.DistInfo() : null;
            if (dist != null) add(89, "DISTRIBUTE drugs in " + dist + " (rival turf): the trust there drops; if it fails the rivals get bolder");
        }

        // Taxi, defence, rival war and friendly gangs
        private void ExtraRows()
        {
            menu.Add(-1, "TAXI");
            // The taxi call costs 100 scaled by the backup multiplier, plus a fare once a
            // destination is picked.
            menu.Add(70, taxi == null
                ? "Call a GANG TAXI: a driver + 2 gunmen cover you, you pick the place  (" + Money((int)(100f * Rep.BackupMul())) + " + fare)"
                : "   the taxi is already on its way");
            string defend = Bus.DefendInfo != null ? Bus.DefendInfo() : null;
            if (defend != null)
            {
                menu.Add(-1, "DEFEND: " + defend);
                // Ids 71-73 for 2, 4 and 6 men, each man costing 250 scaled: 4 men at a multiplier
                // of 1 cost $1,000.
                foreach (int n in new[] { 2, 4, 6 })
                    menu.Add(70 + n / 2, "Send " + n + " men to defend it  (" + Money((int)(250 * n * Rep.BackupMul())) + ")");
            }
            string[] war = Bus.RivalWarRows != null ? Bus.RivalWarRows() : null;
            if (war != null)
            {
                menu.Add(-1, war[0]);
                // With a second choice there are two join rows (98 and 99); otherwise only an info
                // row (100) is shown.
                if (war[2] != null)
                {
                    menu.Add(98, war[1]);
                    menu.Add(99, war[2]);
                }
                else menu.Add(100, war[1]);
            }
            bool friends = false;
            for (int g = 0; g < Gangs.All.Length; g++) if (Rep.Friendly(g)) friends = true;
            if (friends)
            {
                menu.Add(-1, "FRIENDS (a gang that likes you sends help; it costs 15 favour)");
                // One row per friendly gang, with id 90 plus the gang index.
                for (int g = 0; g < Gangs.All.Length; g++)
                    if (Rep.Friendly(g))
                        menu.Add(90 + g, "Ask the " + Gangs.All[g].Name + " for backup: 3 men come by car and fight for you for 5 minutes  (favour "
                            + (int)Rep.Favor(g) + ")");
            }
        }

        /// <summary>
        /// Handles ids 70-102 and returns true when it took the action; ids outside that range and
        /// in-range ids with no case go back to Act's own switch.
        /// </summary>
        private bool ExtraActRow(int id)
        {
            if (id < 70 || id > 102) return false;
            int now = Environment.TickCount;
            switch (id)
            {
                case 70:
                    Close();
                    StartTaxi();
                    return true;
                case 71:
                case 72:
                case 73:
                    Close();
                    // 71 sends 2 men, 72 sends 4 and 73 sends 6.
                    if (Bus.DefendSend != null) Bus.DefendSend(2 * (id - 70));
                    return true;
                case 75:
                {
                    bool inSight = Bus.TraitorPed != null && Bus.TraitorPed() != null;
                    if (!inSight && (Bus.TraitorRemote == null || Bus.TraitorRemote() == null))
                    {
                        Ui.Msg("You do not know where the traitor is: buy the tip from your informant first.");
                        return true;
                    }
                    if (!Pay(3500)) return true;
                    nextSniper = now + ServiceRules.SniperCooldownMs;
                    // In sight the shot is sure; known only remotely, it is rolled at 90% and
                    // queued as remote.
                    Queue("snipe-traitor", "Sniper on the traitor", 3500, 0, inSight || ServiceRules.Roll(90, rng), !inSight);
                    return true;
                }
                case 76:
                    // Free to order; the traitor hook is told at once and the success is rolled
                    // now at 90% adjusted by rep.
                    if (PendingExact("butch-traitor")) { Ui.Msg("They are already on it."); return true; }
                    if ((Bus.TraitorPed == null || Bus.TraitorPed() == null)
                        && (Bus.TraitorRemote == null || Bus.TraitorRemote() == null))
                    {
                        Ui.Msg("You do not know where the traitor is: buy the tip from your informant first.");
                        return true;
                    }
                    Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
                    if (Bus.TraitorOrdered != null) Bus.TraitorOrdered();
                    Queue("butch-traitor", "The butchers go after the traitor", 0, 0,
                        ServiceRules.Roll(ServiceRules.Odds(90, Rep.GangOddsBonus()), rng));
                    return true;
                case 78:
                    if (Bus.CourierSnipe == null || Bus.CourierPed == null || Bus.CourierPed() == null)
                    {
                        Ui.Msg("No courier in sight.");
                        return true;
                    }
                    if (!Pay(2500)) return true;
                    nextSniper = now + ServiceRules.SniperCooldownMs;
                    // Queued as a sure shot; ExtraExecute checks the courier is still there and
                    // refunds if not.
                    Queue("snipe-courier", "Sniper on the courier", 2500, 0, true);
                    return true;
                case 101:
                {
                    int wc;
                    Ped w = NearestWitness(300f, out wc);
                    if (w == null) { Ui.Msg("No witness in range."); return true; }
                    if (!Pay(1500)) return true;
                    nextSniper = now + ServiceRules.SniperCooldownMs;
                    // The witness is not recorded here; ExtraExecute looks again for the nearest
                    // one when the order runs.
                    Queue("snipe-witness", "Sniper on the witness", 1500, 0, true);
                    return true;
                }
                case 102:
                {
                    if (PendingExact("butch-witness")) { Ui.Msg("They are already on it."); return true; }
                    int wc;
                    if (NearestWitness(300f, out wc) == null) { Ui.Msg("No witness in range."); return true; }
                    Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
                    Queue("butch-witness", "The butchers go after the witness", 0, 0,
                        ServiceRules.Roll(ServiceRules.Odds(90, Rep.GangOddsBonus()), rng));
                    return true;
                }
                case 79:
                    if (PendingExact("butch-hit")) { Ui.Msg("They are already on it."); return true; }
                    if (Bus.HitInfo == null || Bus.HitInfo() == null) { Ui.Msg("There is no target."); return true; }
                    if (Bus.HitPed != null && Struck(Bus.HitPed())) { Ui.Msg("They are already on it."); return true; }
                    Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
                    // The butchers keep a 30% cut of the hit and go in as a melee strike.
                    Queue("butch-hit", "The butchers go after the hit target", 0, 30,
                        ServiceRules.Roll(ServiceRules.Odds(90, Rep.GangOddsBonus()), rng));
                    return true;
                case 80:
                    if (PendingExact("butch-mole")) { Ui.Msg("They are already on it."); return true; }
                    if ((Bus.MoleKind != null ? Bus.MoleKind() : 0) == 0) { Ui.Msg("Nobody to deal with."); return true; }
                    if (Bus.MolePed != null && Struck(Bus.MolePed())) { Ui.Msg("They are already on it."); return true; }
                    if (!Pay(2200)) return true;
                    Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
                    Queue("butch-mole", "The butchers go after the informant", 2200, 0,
                        ServiceRules.Roll(ServiceRules.Odds(90, Rep.GangOddsBonus()), rng));
                    return true;
                case 81:
                    if (PendingExact("butch-courier")) { Ui.Msg("They are already on it."); return true; }
                    if (Bus.CourierPed == null || Bus.CourierPed() == null) { Ui.Msg("There is no courier."); return true; }
                    if (Struck(Bus.CourierPed())) { Ui.Msg("They are already on it."); return true; }
                    Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
                    Queue("butch-courier", "The butchers go after the courier", 0, 45,
                        ServiceRules.Roll(ServiceRules.Odds(90, Rep.GangOddsBonus()), rng));
                    return true;
                case 82:
                case 83:
                case 84:
                case 85:
                {
                    // Ids 82-85 map to tiers 1-4.
                    int tier = id - 81;
                    int idle = Bus.IdleCrew != null ? Bus.IdleCrew() : 0;
                    if (idle < 1) { Ui.Msg("Nobody idle in your crew."); return true; }
                    if (PendingExact("gang-heist")) { Ui.Msg("A crew is already out on a job."); return true; }
                    float rep = Rep.Get("heist") + Rep.HeistBonus();
                    if (rep < ExtraRules.HeistGate(tier))
                    {
                        Ui.Msg("Not yet: this needs heist rep " + ExtraRules.HeistGate(tier) + ".");
                        return true;
                    }
                    // The odds add the crew bonus to the rep bonus.
                    int odds = ExtraRules.HeistOdds(tier, Rep.Get("heist"), idle,
                        Rep.GangOddsBonus() + (Bus.CrewBonus != null ? Bus.CrewBonus(3) : 0f));
                    // Success when a draw from 0-99 is below the odds, so odds of 70 succeed on 70
                    // of 100 values.
                    Queue("gang-heist", "Gang does a " + ExtraRules.HeistName(tier).ToLower(), 0, 40, rng.Next(100) < odds);
                    // Queue appends, so the last order is the one just queued.
                    Order last = orders[orders.Count - 1];
                    last.Tier = tier;
                    if (Bus.CrewSend != null)
                    {
                        string tk = "heist" + Environment.TickCount;
                        // Any crew tag left on the order is released first, then up to three idle
                        // members are sent under a new heist tag.
                        if (last.Tag != null && Bus.CrewRelease != null)
                        {
                            Bus.CrewRelease(last.Tag);
                            last.Tag = null;
                        }
                        if (Bus.CrewSend(Math.Min(3, idle), tk) > 0) last.Tag = tk;
                    }
                    return true;
                }
                case 90:
                case 91:
                case 92:
                case 93:
                case 94:
                case 95:
                    Close();
                    if (Bus.FriendlyBackup != null) Bus.FriendlyBackup(id - 90);
                    return true;
                case 97:
                    Close();
                    if (Bus.CrewAttack != null) Bus.CrewAttack();
                    return true;
                case 98:
                    Close();
                    if (Bus.RivalWarJoin != null) Bus.RivalWarJoin(1);
                    return true;
                case 99:
                    Close();
                    if (Bus.RivalWarJoin != null) Bus.RivalWarJoin(2);
                    return true;
                case 100:
                {
                    string[] war = Bus.RivalWarRows != null ? Bus.RivalWarRows() : null;
                    if (war != null) Ui.Msg(war[1]);
                    return true;
                }
                case 88:
                    Close();
                    if (Bus.BagmanTrip != null) Bus.BagmanTrip();
                    else if (Bus.CollectAllTurfs != null) Bus.CollectAllTurfs();
                    return true;
                case 89:
                {
                    string zone = Bus.DistInfo != null ? Bus.DistInfo() : null;
                    if (zone == null) { Ui.Msg("Stand in a rival neighbourhood first."); return true; }
                    int idle = Bus.IdleCrew != null ? Bus.IdleCrew() : 0;
                    if (idle < 1) { Ui.Msg("Nobody idle in your crew."); return true; }
                    if (PendingExact("gang-dist")) { Ui.Msg("A crew is already distributing."); return true; }
                    // 72 plus the combined bonus in percent, clamped to 30-92: a bonus of 0.1
                    // gives 82, one of 0.3 gives 102 and is held to 92.
                    int odds = Math.Max(30, Math.Min(92, 72 + (int)Math.Round((CrewOdds() + Rep.GangOddsBonus()) * 100f)));
                    Queue("gang-dist", "Gang distributes in " + zone, 0, 35, rng.Next(100) < odds);
                    // The zone is stored after Queue, since Queue knows nothing of zones.
                    orders[orders.Count - 1].Zone = zone;
                    return true;
                }
            }
            return false;
        }

        // The nearest living witness within range of the player, and how many there are
        private Ped NearestWitness(float range, out int count)
        {
            count = 0;
            Ped best = null;
            float bestD = range;
            Ped pl = Player.Character;
            List<Ped> list = Bus.WitnessPeds != null ? Bus.WitnessPeds() : null;
            if (list == null || !Compat.Ok(pl)) return null;
            foreach (Ped p in list)
            {
                if (!Compat.Ok(p) || Compat.Dead(p)) continue;
                count++;
                float d = Ui.Dist(pl.Position, p.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Kinds not listed here fall through untouched and are handled by Execute's own switch.
        /// </summary>
        private void ExtraExecute(Order o)
        {
            Ped pl = Player.Character;
            switch (o.Kind)
            {
                case "snipe-courier":
                    // A courier sniped when present triggers the courier hook; otherwise the money
                    // comes back.
                    if (Bus.CourierSnipe != null && Bus.CourierPed != null && Bus.CourierPed() != null)
                    {
                        Ped c = Bus.CourierPed();
                        Sfx.Sniper(c.Position);
                        Bus.CourierSnipe();
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                    }
                    else Refund(o, "THE COURIER IS GONE. YOUR SNIPER MONEY IS BACK.");
                    break;
                case "butch-hit":
                {
                    Ped t = Pick(o, Bus.HitPed);
                    int cut = o.Cut;
                    Action<bool> gang = ok => { if (Bus.HitGang != null) Bus.HitGang(cut, ok); };
                    // Same flow as the gang hit but as a melee strike; with no target or strike
                    // the hook gets the rolled outcome.
                    if (t == null || !StartStrike(t, o.Success, gang, true)) gang(o.Success);
                    break;
                }
                case "butch-mole":
                {
                    Ped t = Pick(o, Bus.MolePed);
                    int price = o.Price;
                    Action<bool> arrive = ok =>
                    {
                        if (!ok)
                            Phone.Send("GANG", "THE BUTCHERS COULD NOT FIND HIM. NO REFUND.");
                        else if ((Bus.MoleKind != null ? Bus.MoleKind() : 0) > 0 && Bus.MoleTakenCare != null)
                            Bus.MoleTakenCare(true);
                        else
                        {
                            // Half the fee comes back, halved as an integer, when the person was
                            // already gone.
                            Player.Money += price / 2;
                            Phone.Send("GANG", "HE WAS GONE BEFORE THEY ARRIVED. HALF OF THE FEE IS BACK.");
                        }
                    };
                    if (t == null || !StartStrike(t, o.Success, arrive, true)) arrive(o.Success);
                    break;
                }
                case "snipe-traitor":
                    // A failed roll is refunded first; then a traitor in sight is shot where he
                    // is, a remote one from far, and with neither the money comes back.
                    if (!o.Success) Refund(o, "THE SNIPER HAD NO CLEAR SHOT AT THE TRAITOR. YOUR MONEY IS BACK.");
                    else if (Bus.TraitorPed != null && Bus.TraitorPed() != null)
                    {
                        Ped tr = Bus.TraitorPed();
                        Sfx.Sniper(tr.Position);
                        if (Bus.TraitorSnipe != null) Bus.TraitorSnipe();
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                    }
                    else if (Bus.TraitorRemote != null && Bus.TraitorRemote() != null && Bus.TraitorSnipe != null)
                    {
                        Sfx.SniperFar();
                        Bus.TraitorSnipe();
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                    }
                    else Refund(o, "THE TRAITOR IS GONE. YOUR SNIPER MONEY IS BACK.");
                    break;
                case "snipe-witness":
                {
                    int wc;
                    // At run time 400 m is searched, wider than the 300 m used when ordering, so a
                    // witness who moved a bit farther is still found.
                    Ped w = NearestWitness(400f, out wc);
                    if (w != null)
                    {
                        Sfx.Sniper(w.Position);
                        Util.BloodKill(w);
                        Ui.Msg("The sniper took out the witness.");
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                    }
                    else Refund(o, "THE WITNESS IS GONE. YOUR SNIPER MONEY IS BACK.");
                    break;
                }
                case "butch-witness":
                {
                    int wc;
                    Ped w = NearestWitness(400f, out wc);
                    // Only a failure sends a message.
                    Action<bool> done = ok => { if (!ok) Phone.Send("GANG", "THE BUTCHERS DID NOT FIND THE WITNESS."); };
                    if (w == null || !StartStrike(w, o.Success, done, true)) done(o.Success);
                    break;
                }
                case "butch-traitor":
                {
                    // Only a traitor in sight gets a strike; a remote one skips it and the
                    // callback runs with the rolled outcome, calling the traitor hook on success.
                    Ped tr = Bus.TraitorPed != null ? Bus.TraitorPed() : null;
                    Action<bool> done = ok =>
                    {
                        if (ok && Bus.TraitorSnipe != null) Bus.TraitorSnipe();
                        else if (!ok) Phone.Send("GANG", "THE BUTCHERS DID NOT FIND THE TRAITOR.");
                    };
                    if (tr == null || !StartStrike(tr, o.Success, done, true)) done(o.Success);
                    break;
                }
                case "butch-courier":
                {
                    Ped t = Pick(o, Bus.CourierPed);
                    int cut = o.Cut;
                    Action<bool> gang = ok => { if (Bus.CourierGang != null) Bus.CourierGang(cut, ok); };
                    if (t == null || !StartStrike(t, o.Success, gang, true)) gang(o.Success);
                    break;
                }
                case "gang-dist":
                {
                    int cut = o.Cut;
                    if (o.Success)
                    {
                        // Takings drawn from 500 to 1400 inclusive, less the cut: 1000 with a 35%
                        // cut leaves 650.
                        int take = rng.Next(500, 1401) * (100 - cut) / 100;
                        Bus.Earn(Player, take, 4);
                        Rep.Add("dealing", 1.5f, "your gang distributed in " + o.Zone);
                        Phone.Send("GANG", "YOUR PEOPLE SOLD IN " + (o.Zone ?? "THE RIVAL ZONE").ToUpper() + ": $" + take
                            + ". THE LOCAL GANG LOSES TRUST AND DOES NOT KNOW WHY.");
                        if (Bus.TrustHit != null && o.Zone != null) TrustZoneHit(o.Zone, 6f);
                    }
                    else
                    {
                        Rep.Add("dealing", -2f, "your gang was caught distributing");
                        // A failed run angers the gangs of that zone, using an empty zone name
                        // when none was stored.
                        if (Bus.AggroAdd != null) Bus.AggroAdd(o.Zone ?? "", 25f);
                        Phone.Send("GANG", "YOUR PEOPLE WERE CAUGHT SELLING IN " + (o.Zone ?? "THE RIVAL ZONE").ToUpper()
                            + ". THE GANGS ARE ANGRY: MORE ATTACKS ON YOUR TURFS AND A CHANCE OF A DRIVE-BY ON YOU.");
                    }
                    break;
                }
                case "gang-heist":
                {
                    // A tier below 1 is treated as 1.
                    int tier = Math.Max(1, o.Tier);
                    if (o.Success)
                    {
                        // Loot drawn within the tier's inclusive range, less the cut: 10,000 with
                        // 40% leaves 6,000.
                        int loot = rng.Next(ExtraRules.HeistMin(tier), ExtraRules.HeistMax(tier) + 1);
                        int take = loot * (100 - o.Cut) / 100;
                        Bus.Earn(Player, take, 1);
                        Rep.Add("heist", ExtraRules.HeistRepGain(tier), "your gang did a heist");
                        Phone.Send("GANG", "YOUR CREW PULLED OFF THE " + ExtraRules.HeistName(tier).ToUpper() + ": $" + take
                            + " (DIRTY, THEIR CUT " + o.Cut + "%).");
                    }
                    else
                    {
                        Rep.Add("heist", -ExtraRules.HeistRepLoss(tier), "your gang failed a heist");
                        // A failed heist adds heat at the player's position, 3 per tier.
                        if (Compat.Ok(pl)) Raids.AddHeat(pl.Position, 3f * tier);
                        Phone.Send("GANG", "YOUR CREW FAILED THE " + ExtraRules.HeistName(tier).ToUpper()
                            + ". THE POLICE ARE ASKING QUESTIONS.");
                    }
                    break;
                }
            }
        }

        private void TrustZoneHit(string zone, float amount)
        {
            if (Bus.TrustHitZone != null) Bus.TrustHitZone(zone, amount);
        }

        // Up to 9 taxi destinations, nearest first, at least 120 m away and 80 m apart
        private List<KeyValuePair<string, Vector3>> BuildTaxiSpots(Ped pl)
        {
            var spots = new List<KeyValuePair<string, Vector3>>();
            try { foreach (SpotPlace s in MapBlips.Safehouses()) spots.Add(new KeyValuePair<string, Vector3>("Safehouse", s.Pos)); }
            catch { }
            try { foreach (Vector3 v in SafehouseBook.All()) spots.Add(new KeyValuePair<string, Vector3>("Your safehouse", v)); }
            catch { }
            try { if (Bus.TurfSpots != null) spots.AddRange(Bus.TurfSpots()); }
            catch { }
            try { foreach (SpotPlace c in Spots.Near("chop", pl.Position, 8000f)) spots.Add(new KeyValuePair<string, Vector3>(c.Name ?? "Chop shop", c.Pos)); }
            catch { }
            try { foreach (SpotPlace c in Spots.Near("dealership", pl.Position, 8000f)) spots.Add(new KeyValuePair<string, Vector3>(c.Name ?? "Car dealership", c.Pos)); }
            catch { }
            // Marked stores
            try { foreach (SpotPlace s in StoreBook.All()) spots.Add(new KeyValuePair<string, Vector3>("Store (marked)", s.Pos)); }
            catch { }
            spots.Sort((a, b) => Ui.Dist2D(pl.Position, a.Value).CompareTo(Ui.Dist2D(pl.Position, b.Value)));
            var near = new List<KeyValuePair<string, Vector3>>();
            foreach (KeyValuePair<string, Vector3> sp in spots)
            {
                if (Ui.Dist2D(pl.Position, sp.Value) < 120f) continue;
                bool dup = false;
                // Sorted nearest first, so of two close spots the nearer one is kept.
                foreach (KeyValuePair<string, Vector3> o in near) if (Ui.Dist2D(o.Value, sp.Value) < 80f) dup = true;
                if (!dup) near.Add(sp);
                if (near.Count >= 9) break;
            }
            return near;
        }

        // The marked waypoint, if any
        private bool TaxiWaypoint(out Vector3 wp)
        {
            return MapBlips.Waypoint(out wp);
        }

        /// <summary>
        /// Sends the gang taxi: a car and up to three men are made first and only then is the call
        /// charged, so every failure costs nothing.
        /// </summary>
        private void StartTaxi()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            int now = Environment.TickCount;
            if (taxi != null) { Ui.Msg("The taxi is already on its way."); return; }
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            // Refused during a mission or the 60 s cooldown, and before any spawn.
            if (now < nextTaxi) { Ui.Msg("The next taxi can come in " + (nextTaxi - now) / 1000 + " s."); return; }
            int price = (int)(100f * Rep.BackupMul());
            if (Player.Money < price) { Ui.Msg("The taxi call costs $" + price + "."); return; }
            int local = Bus.LocalGang != null ? Bus.LocalGang() : -1;
            if (local < 0) local = rng.Next(Gangs.All.Length);
            Vehicle car = null;
            Vector3 arrive = pl.Position;
            string model = "?";
            for (int i = 0; i < 4 && car == null; i++)
            {
                // Up to 4 arrival spots 90-150 m from the player, each one tried with every model
                // in rotation.
                arrive = Bus.ArrivalSpot != null ? Bus.ArrivalSpot(pl, 90f, 150f, true)
                    : Util.RoadSpot(pl.Position, rng, 90f, 150f);
                string[] cars = TaxiCars;
                for (int k = 0; k < cars.Length && car == null; k++)
                {
                    string mod = cars[(i + k) % cars.Length];
                    try { car = Util.MakeCar(new Model(mod), arrive); } catch { }
                    // The model that worked is remembered for the message and the trace.
                    if (!Compat.Ok(car)) car = null; else model = mod;
                }
            }
            if (car == null) { Ui.Msg("No taxi is available right now (nothing was charged)."); return; }
            var tx = new Taxi { Car = car, Start = now, StageAt = now };
            VehicleSeat[] want = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            // Three spawn tries, one per seat; a failed spawn leaves its seat empty with no retry.
            for (int m = 0; m < 3; m++)
            {
                Ped k = Compat.Spawn(Gangs.Models(local), arrive, rng);
                if (k == null) continue;
                // Armed with the weapon holstered, so they ride without a weapon drawn.
                Compat.Arm(k); Compat.Holster(k);
                Bus.AddSpecial(k);
                try { k.RelationshipGroup = RelationshipGroup.Player; }
                catch { }
                Util.StayInCar(k);
                // A man who cannot be seated is deleted and not counted.
                if (!Util.Warp(k, car, want[m])) { try { k.Delete(); } catch { } continue; }
                tx.Crew.Add(k);
            }
            // Without a usable first man nobody drives, so car and men are deleted and nothing is
            // charged.
            if (tx.Crew.Count == 0 || !Compat.Ok(tx.Crew[0]))
            {
                try { car.Delete(); } catch { }
                foreach (Ped z in tx.Crew) { try { z.Delete(); } catch { } }
                Ui.Msg("Nobody could drive the taxi right now (nothing was charged).");
                return;
            }
            Bus.SpendBlack(Player, price);
            try
            {
                tx.B = car.AttachBlip();
                tx.B.Color = BlipColor.Green;
                Util.NameBlip(tx.B, "Gang taxi");
            }
            catch { }
            try { tx.Crew[0].Task.DriveTo(car, pl.Position, 62f, false, false); }
            catch { }
            tx.Model = model;
            taxi = tx;
            // Stage starts at 0, so the taxi first drives to the player.
            nextTaxi = now + 60000;
            Util.Trace("taxi model used: " + model);
            Ui.Msg("Your taxi (model " + model + ") is on its way (green blip). "
                + "Get in the BACK when it stops - the driver seat is the driver's.");
        }

        /// <summary>
        /// True only when the player sits in this taxi's car; any error counts as not inside.
        /// </summary>
        private bool InTaxi(Ped pl)
        {
            if (taxi == null || !Compat.Ok(taxi.Car)) return false;
            try { return pl.isInVehicle() && pl.CurrentVehicle.Equals(taxi.Car); }
            catch { return false; }
        }

        /// <summary>
        /// Men and car are released, not deleted, and an open taxi menu is closed; calling it with
        /// no taxi does nothing.
        /// </summary>
        private void DropTaxi()
        {
            if (taxi == null) return;
            Util.DropBlip(ref taxi.B);
            foreach (Ped k in taxi.Crew)
            {
                Bus.RemoveSpecial(k);
                if (Compat.Ok(k)) { try { k.NoLongerNeeded(); } catch { } }
            }
            if (Compat.Ok(taxi.Car)) { try { taxi.Car.NoLongerNeeded(); } catch { } }
            taxi = null;
            if (Ui.Owner == "taxi") Ui.Owner = null;
            taxiMenu.Clear();
        }

        private void OpenTaxiMenu(Ped pl)
        {
            // Opens only when no other screen holds the UI.
            if (Ui.Owner != null || taxi == null) return;
            taxiMenu.Clear();
            taxiMenu.Sel = 0;
            // Before a destination is chosen the picker lists places; after, it offers skip
            // (during the ride only), change and stop.
            if (!taxi.Chosen)
            {
                taxiMenu.Title = "WHERE TO?   cash $" + Player.Money;
                taxiSpots = BuildTaxiSpots(pl);
                Vector3 wp;
                if (TaxiWaypoint(out wp))
                {
                    // A map waypoint goes first as id 100, and it is recorded so the watcher
                    // reacts only to a new one.
                    taxiSpots.Insert(0, new KeyValuePair<string, Vector3>("YOUR WAYPOINT", wp));
                    taxi.HasWp = true;
                    taxi.WpSeen = wp;
                }
                else
                {
                    taxiMenu.Add(-1, "(set a waypoint on the map: the taxi drives there by itself)");
                    taxi.HasWp = false;
                }
                for (int i = 0; i < taxiSpots.Count; i++)
                {
                    float d = Ui.Dist2D(pl.Position, taxiSpots[i].Value);
                    // Fares come from the 2D distance, with the distance shown in km to one
                    // decimal: 1,534 m shows as "1.5 km".
                    taxiMenu.Add(100 + i, taxiSpots[i].Key + " - " + (d / 1000f).ToString("0.0")
                        + " km - $" + ExtraRules.TaxiFare(d));
                }
                if (taxiSpots.Count == 0) taxiMenu.Add(-1, "No destination known yet (safehouses, turfs, chop shops, dealerships, marked stores)");
                taxiMenu.Add(99, "Get out here");
            }
            else
            {
                taxiMenu.Title = "TAXI to " + taxi.Name;
                if (taxi.Stage == 2) taxiMenu.Add(98, "Skip the ride  ($100)");
                taxiMenu.Add(97, "Change the destination");
                taxiMenu.Add(96, "Stop here");
            }
            taxiMenu.Add(0, "Close");
            Ui.Owner = "taxi";
            // A leading text row moves the cursor down with NumPad2.
            if (taxiMenu.Ids.Count > 0 && taxiMenu.Ids[0] == -1) taxiMenu.Key(System.Windows.Forms.Keys.NumPad2);
        }

        // The chosen destination: the fare is paid and the taxi drives there
        private void TaxiGo(Ped pl, string name, Vector3 dest)
        {
            if (taxi == null) return;
            // The fare uses the distance from the player, not from the car; with too little money
            // nothing changes and the picker stays open.
            int fare = ExtraRules.TaxiFare(Ui.Dist2D(pl.Position, dest));
            if (Player.Money < fare) { Ui.Msg("The fare is $" + fare + "."); return; }
            Bus.SpendBlack(Player, fare);
            taxi.Dest = dest;
            taxi.Name = name;
            taxi.Chosen = true;
            taxi.Stage = 2;
            taxi.StageAt = Environment.TickCount;
            // Stage 2 starts the ride, and ExtraTick re-sends this drive order every 2.5 s.
            try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Dest, 62f, false, false); }
            catch { }
            Rep.StyleAddCapped("pro", 0.5f, 6f, 3600000, "used professionals");
            Ui.Msg("On our way to " + taxi.Name + " ($" + fare + "). Press " + Keybinds.Get("gang") + " for the skip option.");
            if (Ui.Owner == "taxi") Ui.Owner = null;
            taxiMenu.Clear();
        }

        // Waypoint pick in flight: a new waypoint re-routes the taxi at once (no confirmation)
        private void TaxiWatchWaypoint(Ped pl)
        {
            Vector3 wp;
            bool has = TaxiWaypoint(out wp);
            if (!has) { taxi.HasWp = false; return; }
            // A waypoint within 30 m of the last one seen is ignored; a farther one re-routes and
            // charges a new fare.
            if (taxi.HasWp && Ui.Dist2D(wp, taxi.WpSeen) <= 30f) return;
            taxi.HasWp = true;
            // Recorded before TaxiGo, so an unaffordable fare is not retried until the waypoint
            // moves again.
            taxi.WpSeen = wp;
            TaxiGo(pl, "YOUR WAYPOINT", wp);
        }

        private void TaxiPick(int id, Ped pl)
        {
            if (taxi == null) { Ui.Owner = null; return; }
            // Ids 100 and up index the spots list built when the picker opened.
            if (id >= 100 && id < 100 + taxiSpots.Count)
            {
                KeyValuePair<string, Vector3> sp = taxiSpots[id - 100];
                TaxiGo(pl, sp.Key, sp.Value);
            }
            else if (id == 98)
            {
                if (Player.Money < 100) { Ui.Msg("Skipping costs $100."); return; }
                Bus.SpendBlack(Player, 100);
                taxi.Skipping = true;
                // The screen fades out over 600 ms and ExtraTick moves the car 800 ms from now,
                // while the screen is dark.
                taxi.SkipAt = Environment.TickCount + 800;
                try { GTA.Game.FadeScreenOut(600); } catch { }
                Ui.Owner = null;
                taxiMenu.Clear();
            }
            else if (id == 97)
            {
                // Ownership is released before reopening because OpenTaxiMenu opens only when the
                // UI is free.
                taxi.Chosen = false;
                Ui.Owner = null;
                taxiMenu.Clear();
                OpenTaxiMenu(pl);
            }
            else if (id == 96 || id == 99)
            {
                // The driver is sent to where the car already is, at low speed, to stop it, and
                // stage 3 lets the player get out.
                try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Car.Position, 5f, true, false); }
                catch { }
                taxi.Stage = 3;
                taxi.StageAt = Environment.TickCount;
                Ui.Owner = null;
                taxiMenu.Clear();
                Ui.Msg("Get out whenever you like.");
            }
            else
            {
                Ui.Owner = null;
                taxiMenu.Clear();
            }
        }

        private bool ExtraKey(Keys k)
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return false;
            // While the taxi menu is open it takes every key.
            if (Ui.Owner == "taxi")
            {
                MenuAct a = taxiMenu.Key(k);
                if (a == MenuAct.Confirm) TaxiPick(taxiMenu.SelectedId, pl);
                else if (a == MenuAct.Close) { Ui.Owner = null; taxiMenu.Clear(); }
                return true;
            }
            // The menu key opens the taxi menu only from inside the taxi, after it has arrived and
            // while the player is not driving it himself.
            if (k == KeyMenu && Ui.Owner == null && InTaxi(pl) && taxi.Stage >= 1 && taxi.Stage != 5)
            { OpenTaxiMenu(pl); return true; }
            return false;
        }

        private void ExtraTick(int now)
        {
            Ped pl = Player.Character;
            // -1 from OnTick or an unusable or dead player drops the taxi.
            if (!(now >= 0 && Compat.Ok(pl)) || Compat.Dead(pl)) { DropTaxi(); return; }
            if (taxi == null) return;
            // A missing car or a dead or missing driver ends the taxi at any stage.
            if (!Compat.Ok(taxi.Car) || !Compat.Ok(taxi.Crew.Count > 0 ? taxi.Crew[0] : null)
                || Compat.Dead(taxi.Crew[0]))
            {
                Ui.Msg("The taxi is gone.");
                DropTaxi();
                return;
            }
            float cd = Ui.Dist(taxi.Car.Position, pl.Position);
            bool inIt = InTaxi(pl);
            if (taxi.Stage == 0)
            {
                // Arrival: stop close and send the player to the back seat
                if (cd < 12f)
                {
                    taxi.Stage = 1;
                    taxi.StageAt = now;
                    // Sent to its own position at low speed, so the car stops by the player.
                    try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Car.Position, 5f, true, false); }
                    catch { }
                    try { pl.Task.EnterVehicle(taxi.Car, VehicleSeat.RightRear); }
                    catch { }
                }
                else if (!taxi.Relocated && now - taxi.Start > 20000 && cd > 30f)
                {
                    // Still far after 20 s: the taxi is put on a road 30-45 m from the player
                    taxi.Relocated = true;
                    try
                    {
                        taxi.Car.Position = Bus.ArrivalSpot != null ? Bus.ArrivalSpot(pl, 30f, 45f, false)
                            : Util.RoadSpot(pl.Position, rng, 30f, 45f);
                    }
                    catch { }
                }
                else if (now >= taxi.NextDrive)
                {
                    taxi.NextDrive = now + 2500;
                    try { taxi.Crew[0].Task.DriveTo(taxi.Car, pl.Position, 62f, false, false); }
                    catch { }
                }
                // A taxi that never finds the player is called off
                if (now - taxi.Start > 240000)
                {
                    Ui.Msg("The taxi never found you.");
                    DropTaxi();
                }
            }
            else if (taxi.Stage == 5)
            {
                // The player took the wheel: once he is out of it for 20 s the gang takes it back
                if (!inIt && now - taxi.StageAt > 20000)
                {
                    Ui.Msg("The gang takes its taxi back.");
                    DropTaxi();
                }
            }
            else if (taxi.Stage == 1)
            {
                // Taking the driver seat cancels the ride with no fare.
                if (inIt && PlayerIsDriver(pl))
                {
                    // Took the wheel: no fare, the ride is off
                    taxi.Stage = 5;
                    taxi.StageAt = now;
                    if (Ui.Owner == "taxi") Ui.Owner = null;
                    taxiMenu.Clear();
                    Ui.Msg("You took the wheel. The ride is cancelled (no charge); drive it where you like.");
                }
                else if (inIt)
                {
                    taxi.Boarded = true;
                    taxi.LeftAt = 0;
                    // A destination already chosen, for example after a change, goes straight back
                    // to the ride; otherwise the picker opens once and then only the waypoint
                    // watcher runs.
                    if (taxi.Chosen) taxi.Stage = 2;
                    else if (!taxi.MenuShown)
                    {
                        OpenTaxiMenu(pl);
                        if (Ui.Owner == "taxi") taxi.MenuShown = true;
                    }
                    else TaxiWatchWaypoint(pl);      // picker open: waypoint pick re-routes now
                }
                else if (taxi.Boarded)
                {
                    // Got out after boarding: 6 s later and 8 m away the taxi drives off
                    if (taxi.LeftAt == 0) taxi.LeftAt = now;
                    if (now - taxi.LeftAt > 6000 && cd > 8f)
                    {
                        Ui.Msg("The taxi drives off.");
                        taxi.Stage = 4;
                        taxi.StageAt = now;
                    }
                }
                else if (!taxi.Warped && now - taxi.StageAt > 12000 && cd < 15f && VehicleSeatFree(taxi.Car))
                {
                    // Standing by the taxi for 12 s: the player is put into the back seat
                    taxi.Warped = true;
                    Util.Warp(pl, taxi.Car, VehicleSeat.RightRear);
                }
                else if (cd > 70f || now - taxi.StageAt > 90000)
                {
                    Ui.Msg("The taxi left without you.");
                    DropTaxi();
                }
            }
            else if (taxi.Skipping && now >= taxi.SkipAt)
            {
                taxi.Skipping = false;
                // The taxi is put on the street at the destination
                try { taxi.Car.Position = World.GetNextPositionOnStreet(taxi.Dest); }
                catch { }
                try { GTA.Game.FadeScreenIn(600); } catch { }
                taxi.Stage = 3;
                taxi.StageAt = now;
                try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Car.Position, 5f, true, false); }
                catch { }
                Ui.Msg("We are here: " + taxi.Name + ".");
            }
            else if (taxi.Stage == 2)
            {
                float dd = Ui.Dist2D(taxi.Car.Position, taxi.Dest);
                // Arrival is within 40 m in 2D, so height differences do not matter.
                if (dd < 40f)
                {
                    taxi.Stage = 3;
                    taxi.StageAt = now;
                    try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Car.Position, 5f, true, false); }
                    catch { }
                    Ui.Msg("We are here: " + taxi.Name + ".");
                }
                else
                {
                    if (now >= taxi.NextDrive)
                    {
                        taxi.NextDrive = now + 2500;
                        try { taxi.Crew[0].Task.DriveTo(taxi.Car, taxi.Dest, 62f, false, false); }
                        catch { }
                    }
                    // The player left the taxi mid-ride: it drives off
                    if (!inIt && cd > 25f && now - taxi.StageAt > 20000)
                    {
                        Ui.Msg("You left the taxi. It drives off.");
                        taxi.Stage = 4;
                        taxi.StageAt = now;
                    }
                    // The gunmen shoot at the nearest cop or hostile on the way
                    if (now >= taxi.NextCover && taxi.Crew.Count > 1)
                    {
                        taxi.NextCover = now + 2500;
                        Ped tgt = null;
                        float td = 50f;
                        // A cop within 60 m is taken first when wanted, and his distance becomes
                        // the bar: a cop at 55 m is replaced only by a hostile nearer than 55 m;
                        // with no cop the bar is 50 m.
                        if (Player.WantedLevel > 0)
                        {
                            Ped cp = Util.CopNearest(taxi.Car.Position, 60f);
                            if (cp != null) { tgt = cp; td = Ui.Dist(taxi.Car.Position, cp.Position); }
                        }
                        foreach (Func<List<Ped>> srcT in Bus.HostileSources)
                        {
                            List<Ped> list = null;
                            try { list = srcT(); } catch { continue; }
                            if (list == null) continue;
                            foreach (Ped q in list)
                            {
                                if (!Compat.Ok(q) || Compat.Dead(q)) continue;
                                float d = Ui.Dist(taxi.Car.Position, q.Position);
                                if (d < td) { td = d; tgt = q; }
                            }
                        }
                        if (tgt != null)
                            for (int i = 1; i < taxi.Crew.Count; i++)
                                if (Compat.Ok(taxi.Crew[i]) && !Compat.Dead(taxi.Crew[i])) Util.ShootFrom(taxi.Crew[i], tgt);
                    }
                }
            }
            else if (taxi.Stage == 3)
            {
                // At the destination: the player can leave any time; the taxi leaves on its own
                // when he is gone too long
                if (!inIt && (cd > 15f || now - taxi.StageAt > 60000))
                {
                    taxi.Stage = 4;
                    taxi.StageAt = now;
                }
            }
            else if (taxi.Stage == 4)
            {
                // Driving off, despawn a while later
                if (now - taxi.StageAt < Interval + 600)
                {
                    try { taxi.Crew[0].Task.CruiseWithVehicle(taxi.Car, 25f, true); }
                    catch { }
                }
                // Released once more than 150 m from the player or 30 s after driving off.
                if (cd > 150f || now - taxi.StageAt > 30000) DropTaxi();
            }
        }

        private bool PlayerIsDriver(Ped pl)
        {
            try
            {
                // Any error, including the player not being in a vehicle, counts as not driving.
                Ped d = pl.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver);
                return d != null && d.Equals(pl);
            }
            catch { return false; }
        }

        private bool VehicleSeatFree(Vehicle v)
        {
            // An error counts as free.
            try { return v.isSeatFree(VehicleSeat.RightRear); }
            catch { return true; }
        }

        // The model list without the real cab models; the defaults when nothing is left
        public static string[] NoTaxiModels(string[] list)
        {
            // Names are matched after trimming and lowering but kept trimmed in their own case.
            var tmpl = new List<string>();
            foreach (string raw in list)
            {
                string m = raw.Trim().ToLowerInvariant();
                if (m == "taxi" || m == "taxi2" || m == "cabby" || m == "roman") continue;
                tmpl.Add(raw.Trim());
            }
            return tmpl.Count > 0 ? tmpl.ToArray() : TaxiDefaults;
        }

        /// <summary>
        /// Read from the model list on every call, with the cab filter applied each time.
        /// </summary>
        private static string[] TaxiCars
        {
            get { return NoTaxiModels(Models.List("taxi", TaxiDefaults)); }
        }

        private sealed class Taxi
        {
            public Vehicle Car;
            /// <summary>
            /// Stage of the ride: 0 arriving, 1 waiting for boarding, 2 riding, 3 arrived, 4
            /// driving off, 5 taken over by the player.
            /// </summary>
            public int Stage;
            public int Start;
            /// <summary>
            /// Tick when the current stage began; the stage timeouts are measured from it.
            /// </summary>
            public int StageAt;
            public int SkipAt;
            public int NextCover;
            public int NextDrive;
            public Vector3 Dest;
            public Blip B;
            public bool Relocated;
            /// <summary>
            /// Set once a destination is paid for; cleared when the player chooses to change it.
            /// </summary>
            public bool Chosen;
            public bool Skipping;
            public bool Boarded;
            public bool MenuShown;
            public bool Warped;
            public bool HasWp;
            /// <summary>
            /// Tick the player got out after boarding, 0 while he is inside.
            /// </summary>
            public int LeftAt;
            /// <summary>
            /// Last waypoint acted on, compared with a 30 m margin.
            /// </summary>
            public Vector3 WpSeen;
            /// <summary>
            /// The first man drives; any others are the gunmen who shoot on the way.
            /// </summary>
            public readonly List<Ped> Crew = new List<Ped>();
            public string Name = "";
            public string Model = "?";
        }
    }
}
